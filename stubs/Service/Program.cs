// Sustituto del servicio SyriNia: solo sirve como archivos estáticos la página de la app (index.html),
// el manifiesto de actualización (update.json) y el instalador que este nombra, un marcador de posición.
var app = WebApplication.Create(args);
app.UseDefaultFiles();
app.UseStaticFiles();
app.Run("http://localhost:5280");
