using System.Security.Cryptography;
using SyriNia.Host.Security;
using SyriNia.Host.Ui;
using SyriNia.Host.Update;

namespace SyriNia.Host;

/// <summary>
/// Arranque: la ventana principal con la página de la app del servicio, la
/// contraseña del acceso sin supervisión y las actualizaciones.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var service = new Uri(args.Length > 0 ? args[0] : "http://localhost:5280/");
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyriNia");
        Directory.CreateDirectory(settings);

        var window = new Win32Window(new WindowOptions("SyriNia", 1100, 720));
        // WebView2 solo se usa desde el hilo que lo creó: cada await vuelve al de la ventana.
        SynchronizationContext.SetSynchronizationContext(new WindowSynchronizationContext(window));

        var shell = new AppShell(window, service, new AccessPassword(settings));
        var updates = new UpdateChecker(new HttpClient(), new Uri(service, "update.json"));
        shell.CheckUpdateRequested = async () =>
        {
            var (result, update) = await updates.CheckAsync();
            if (update is not null)
            {
                shell.SetUpdateAvailable(update);
            }
            shell.SetUpdateCheck(result);
        };
        shell.InstallUpdateRequested = update => _ = updates.InstallAsync(update);
        shell.SetIdentity(HostId(settings));

        window.Closed += () => Win32.PostQuitMessage(0);
        window.Show();
        _ = shell.InitializeAsync();

        while (Win32.GetMessageW(out var message, 0, 0, 0) > 0)
        {
            Win32.TranslateMessage(message);
            Win32.DispatchMessageW(message);
        }
    }

    /// <summary>
    /// El id de este equipo. Ningún servidor lo asigna en este código: son 9
    /// cifras al azar del primer arranque, guardadas para los siguientes.
    /// </summary>
    private static string HostId(string settings)
    {
        var path = Path.Combine(settings, "id");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString());
        }
        return File.ReadAllText(path);
    }
}

/// <summary>Hace que las continuaciones de los await corran en el hilo de la ventana.</summary>
internal sealed class WindowSynchronizationContext(Win32Window window) : SynchronizationContext
{
    public override void Post(SendOrPostCallback callback, object? state) => window.Post(() => callback(state));
}
