/*
 * Registers one window class in the static constructor and routes every message for it through the
 * static WndProc, which finds the instance by handle in the Windows map and raises its events. The
 * constructor derives style and position from WindowOptions and adds the window to the map;
 * WM_DESTROY removes it and raises Closed. Post queues actions from any thread and wakes WndProc
 * with WM_APP, and SetFullscreen swaps style and bounds, keeping the earlier ones for the way
 * back.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using static SyriNia.Host.Ui.Win32;

namespace SyriNia.Host.Ui;

/// <summary>
/// A top-level user32 window that WebView2 is hosted in. Its members run on the thread that
/// created it, except <see cref="Post"/>, which brings an action onto that thread.
/// </summary>
internal sealed class Win32Window
{
    private const string ClassName = "SyriNia.Window";

    private static readonly Dictionary<nint, Win32Window> Windows = [];
    private static readonly WindowProc Procedure = WndProc; // kept alive as long as the class is registered
    private static readonly nint Instance = Marshal.GetHINSTANCE(typeof(Win32Window).Module);

    private readonly ConcurrentQueue<Action> _posted = new();
    /// <summary>
    /// Non-null exactly while fullscreen; a second SetFullscreen(true) then does nothing, so the
    /// windowed style and bounds are never overwritten.
    /// </summary>
    private (int Style, Rect Bounds)? _beforeFullscreen;

    static Win32Window()
    {
        var windowClass = new WndClassEx
        {
            Size = Marshal.SizeOf<WndClassEx>(),
            WindowProc = Marshal.GetFunctionPointerForDelegate(Procedure),
            Instance = Instance,
            Cursor = LoadCursorW(0, IdcArrow),
            ClassName = ClassName,
        };
        RegisterClassExW(ref windowClass);
    }

    public Win32Window(WindowOptions options)
    {
        // Example: 0x00CF0000 & ~0x00050000 = 0x00CA0000, the overlapped style without sizing
        // border and maximize button.
        var style = options.Resizable ? WsOverlappedWindow : WsOverlappedWindow & ~(WsThickFrame | WsMaximizeBox);
        int x = CwUseDefault, y = CwUseDefault;
        if (options.Placement == WindowPlacement.CenterOnOwner && options.Owner is { } owner)
        {
            GetWindowRect(owner.Handle, out var around);
            // Centers on the owner's outer rectangle: Left 100, Right 1300 and Width 800 give x =
            // 100 + (1200 - 800) / 2 = 300; a window wider than its owner gets an x left of the
            // owner's edge.
            x = around.Left + (around.Right - around.Left - options.Width) / 2;
            y = around.Top + (around.Bottom - around.Top - options.Height) / 2;
        }
        else if (options.Placement == WindowPlacement.BottomRight)
        {
            // Work area of the primary monitor; subtracting the outer size puts the window's
            // bottom-right corner on the work area's corner, above the taskbar.
            SystemParametersInfoW(SpiGetWorkArea, 0, out var work, 0);
            (x, y) = (work.Right - options.Width, work.Bottom - options.Height);
        }

        Handle = CreateWindowExW(0, ClassName, options.Title, style, x, y, options.Width, options.Height,
            options.Owner?.Handle ?? 0, 0, Instance, 0);
        // Messages sent while CreateWindowExW runs arrive before this entry exists, so WndProc
        // hands them to DefWindowProcW without raising events.
        Windows[Handle] = this;
    }

    public event Action? Resized;
    public event Action? Moved;
    public event Action? Focused;

    /// <summary>Once, when the window is destroyed.</summary>
    public event Action? Closed;

    public nint Handle { get; }

    public Rectangle ClientBounds
    {
        get
        {
            GetClientRect(Handle, out var client);
            return Rectangle.FromLTRB(client.Left, client.Top, client.Right, client.Bottom);
        }
    }

    public bool IsMinimized => IsIconic(Handle);

    /// <summary>Runs <paramref name="action"/> on the window's thread; callable from any thread.</summary>
    public void Post(Action action)
    {
        // Enqueuing before posting means the WM_APP handler always finds the action; one WM_APP
        // may drain several actions, and later ones then find the queue empty.
        _posted.Enqueue(action);
        PostMessageW(Handle, WmApp, 0, 0);
    }

    public void Show() => ShowWindow(Handle, SwShow);

    public void ShowWithoutActivating() => ShowWindow(Handle, SwShowNoActivate);

    public void BringToFront() => SetForegroundWindow(Handle);

    public void Close() => DestroyWindow(Handle);

    /// <summary>Fills the window's monitor, without a frame; false gives back the earlier style and place.</summary>
    public void SetFullscreen(bool fullscreen)
    {
        if (fullscreen && _beforeFullscreen is null)
        {
            var style = GetWindowLongW(Handle, GwlStyle);
            GetWindowRect(Handle, out var bounds);
            _beforeFullscreen = (style, bounds);
            var monitor = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            GetMonitorInfoW(MonitorFromWindow(Handle, MonitorDefaultToNearest), ref monitor);
            // Clearing the overlapped bits drops caption, frame and system buttons, and WS_POPUP
            // makes the window borderless; Place passes SWP_FRAMECHANGED so the new style takes
            // effect.
            SetWindowLongW(Handle, GwlStyle, (int)(((uint)style & ~WsOverlappedWindow) | WsPopup));
            Place(monitor.Monitor);
        }
        else if (!fullscreen && _beforeFullscreen is { } before)
        {
            _beforeFullscreen = null;
            SetWindowLongW(Handle, GwlStyle, before.Style);
            Place(before.Bounds);
        }
    }

    /// <summary>
    /// Converts edges to position and size: Left 0, Top 0, Right 1920, Bottom 1080 give a 1920 by
    /// 1080 window at 0,0.
    /// </summary>
    private void Place(Rect bounds) => SetWindowPos(Handle, 0, bounds.Left, bounds.Top,
        bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, SwpNoZOrder | SwpFrameChanged);

    private static nint WndProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (Windows.TryGetValue(hwnd, out var window))
        {
            switch (message)
            {
                case WmSize:
                    window.Resized?.Invoke();
                    break;
                case WmMove:
                    window.Moved?.Invoke();
                    break;
                case WmSetFocus:
                    window.Focused?.Invoke();
                    break;
                case WmApp:
                    while (window._posted.TryDequeue(out var action))
                    {
                        action();
                    }
                    return 0;
                case WmDestroy:
                    // Removed before Closed runs, so messages that still arrive for this handle go
                    // straight to DefWindowProcW.
                    Windows.Remove(hwnd);
                    window.Closed?.Invoke();
                    break;
            }
        }
        return DefWindowProcW(hwnd, message, wParam, lParam);
    }
}

/// <summary>How a <see cref="Win32Window"/> is made: title, size in pixels, and optionally its owner and place.</summary>
internal sealed record WindowOptions(string Title, int Width, int Height)
{
    public Win32Window? Owner { get; init; }

    public WindowPlacement Placement { get; init; }

    public bool Resizable { get; init; } = true;
}
