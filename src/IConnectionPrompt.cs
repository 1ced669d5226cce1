namespace SyriNia.Host;

/// <summary>
/// Reject is zero, so default(ConnectionAnswer) and unset fields mean reject rather than granting
/// access.
/// </summary>
internal enum ConnectionAnswer { Reject, ViewOnly, FullControl }

/// <summary>Lo mínimo que necesita el loop de señalización de quien resuelve qué hacer con una conexión entrante —
/// mostrar el prompt, la contraseña o contra el ADM central. Separado de la ventana del prompt
/// para que los dos flujos largos puedan correrse con un doble en el harness de PoC (que no tiene ni ventana ni
/// ADM central).</summary>
internal interface IConnectionPrompt
{
    Task<ConnectionAnswer> AskAsync(TimeSpan timeout, CancellationToken cancel);
}
