/*
 * Holds only declarations: user32 constants for window styles, messages, SetWindowPos flags and
 * monitor queries, structs that mirror WNDCLASSEXW, RECT, MSG and MONITORINFO field by field, and
 * the P/Invoke signatures that Win32Window and the message loop in Program call. Structs without a
 * layout attribute rely on C#'s default sequential layout, and functions that take strings marshal
 * them as UTF-16 through CharSet.Unicode.
 */
using System.Runtime.InteropServices;

namespace SyriNia.Host.Ui;

/// <summary>The user32 declarations the windows and the message loop use.</summary>
internal static class Win32
{
    public const uint WsOverlappedWindow = 0x00CF0000;
    public const uint WsThickFrame = 0x00040000;
    public const uint WsMaximizeBox = 0x00010000;
    public const uint WsPopup = 0x80000000;
    /// <summary>
    /// CW_USEDEFAULT is 0x80000000, which is out of int range; unchecked reinterprets the bits as
    /// int.MinValue so it can be passed as x and y.
    /// </summary>
    public const int CwUseDefault = unchecked((int)0x80000000);
    public const int GwlStyle = -16;
    public const int SwShowNoActivate = 4;
    public const int SwShow = 5;
    public const uint WmDestroy = 0x0002;
    public const uint WmMove = 0x0003;
    public const uint WmSize = 0x0005;
    public const uint WmSetFocus = 0x0007;
    /// <summary>
    /// WM_APP is the first message number left to applications; Win32Window posts it to wake the
    /// queue of actions given to Post.
    /// </summary>
    public const uint WmApp = 0x8000;
    public const uint SwpNoZOrder = 0x0004;
    public const uint SwpFrameChanged = 0x0020;
    public const uint SpiGetWorkArea = 0x0030;
    public const uint MonitorDefaultToNearest = 2;
    /// <summary>
    /// A resource number, not a handle: passed where LoadCursorW expects a name, with instance 0,
    /// it selects the system arrow cursor.
    /// </summary>
    public const nint IdcArrow = 32512;

    /// <summary>
    /// A delegate of this type handed to native code must stay referenced for as long as its
    /// function pointer is in use, or the collector can free it.
    /// </summary>
    public delegate nint WindowProc(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Size must be set to Marshal.SizeOf of this struct before RegisterClassExW reads it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WndClassEx
    {
        public int Size;
        public uint Style;
        public nint WindowProc;
        public int ClassExtra;
        public int WindowExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string ClassName;
        public nint SmallIcon;
    }

    public struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// Mirrors MSG: X and Y are its pt point, and Private is the trailing lPrivate field.
    /// </summary>
    public struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam, LParam;
        public uint Time;
        public int X, Y;
        public uint Private;
    }

    /// <summary>
    /// Size must hold Marshal.SizeOf&lt;MonitorInfo&gt;() before GetMonitorInfoW; Monitor then gets
    /// the whole monitor and Work the part not covered by the taskbar.
    /// </summary>
    public struct MonitorInfo
    {
        public int Size;
        public Rect Monitor, Work;
        public uint Flags;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern ushort RegisterClassExW(ref WndClassEx windowClass);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateWindowExW(uint exStyle, string className, string title, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    public static extern nint DefWindowProcW(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern int GetWindowLongW(nint hwnd, int index);

    [DllImport("user32.dll")]
    public static extern int SetWindowLongW(nint hwnd, int index, int value);

    [DllImport("user32.dll")]
    public static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    public static extern bool GetMonitorInfoW(nint monitor, ref MonitorInfo info);

    [DllImport("user32.dll")]
    public static extern bool SystemParametersInfoW(uint action, uint param, out Rect value, uint winIni);

    [DllImport("user32.dll")]
    public static extern nint LoadCursorW(nint instance, nint name);

    [DllImport("user32.dll")]
    public static extern bool PostMessageW(nint hwnd, uint message, nint wParam, nint lParam);

    /// <summary>
    /// Returns a positive value for a message, 0 once WM_QUIT is read and -1 on error, so a loop
    /// testing &gt; 0 stops on both.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetMessageW(out Msg message, nint hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(in Msg message);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessageW(in Msg message);

    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int exitCode);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBoxW(nint hwnd, string text, string caption, uint type);
}
