using Vortice.Direct3D11;
using Vortice.DXGI;

namespace SyriNia.Host.Capture;

/// <summary>Una pantalla física como la ve la captura: sus límites en el escritorio virtual de Windows, en
/// píxeles, con origen en la esquina izquierda/superior de la pantalla principal.</summary>
internal sealed record MonitorInfo(
    int Number,   // 1-indexed como lo muestra el selector en el visor
    uint Adapter, // índice de adaptador en la enumeración DXGI — el que usa la captura para encontrarlo
    uint Output,  // índice de salida dentro del adaptador
    System.Drawing.Rectangle Bounds,
    bool Primary);

/// <summary>Inventario de pantallas. Es enumeración pura contra DXGI — no necesita un device ni una sesión
/// de captura — así que también le sirve al menú system tray para mostrar qué hay antes de conectar a nadie.</summary>
internal static class Monitors
{
    /// <summary>
    /// Numbers are given after sorting, so Number follows screen position while Adapter and Output
    /// keep the raw DXGI indices that capture needs. The list is empty when no output is attached
    /// to the desktop.
    /// </summary>
    public static IReadOnlyList<MonitorInfo> List()
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        var found = new List<(uint Adapter, uint Output, System.Drawing.Rectangle Bounds)>();
        // Enumeration ends at the first index that fails. Skipped outputs still advance o, so
        // stored indices match DXGI's own.
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; ++a)
        {
            using (adapter)
            {
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; ++o)
                {
                    using (output)
                    {
                        var d = output.Description;
                        if (!d.AttachedToDesktop) continue; // hay salidas que robaban ese índice del medio y dejaban nombres que no calzaban
                        var b = d.DesktopCoordinates;
                        // DXGI gives right and bottom edges, not sizes, so FromLTRB is used: left
                        // 1920 and right 3840 give width 1920.
                        found.Add((a, o, System.Drawing.Rectangle.FromLTRB(b.Left, b.Top, b.Right, b.Bottom)));
                    }
                }
            }
        }
        // 1 = la principal; después izquierda→derecha y arriba→abajo.
        return found
            .OrderByDescending(m => IsPrimary(m.Bounds))
            .ThenBy(m => m.Bounds.X)
            .ThenBy(m => m.Bounds.Y)
            .Select((m, i) => new MonitorInfo(i + 1, m.Adapter, m.Output, m.Bounds, IsPrimary(m.Bounds)))
            .ToList();
    }

    // Por convención de Win32 la pantalla primaria arranca en el (0,0) del escritorio virtual.
    internal static bool IsPrimary(System.Drawing.Rectangle bounds) => bounds.Location == System.Drawing.Point.Empty;
}
