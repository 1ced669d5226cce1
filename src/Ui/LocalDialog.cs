using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;

namespace SyriNia.Host.Ui;

/// <summary>A page embedded as resource, shown with WebView2 in its own window (dialogs).</summary>
internal sealed class LocalDialog
{
    private readonly Win32Window _window;
    private CoreWebView2Controller? _controller;
    private bool _loaded;
    private bool _closed;

    public event Action<JsonObject>? Message;
    public event Action? Closed;

    private LocalDialog(Win32Window window)
    {
        _window = window;
        window.Closed += () =>
        {
            _closed = true;
            _controller?.Close();
            Closed?.Invoke();
        };
    }

    public static async Task<LocalDialog> OpenAsync(
        CoreWebView2Environment environment, WindowOptions options, string page, JsonObject data, bool activate)
    {
        var window = new Win32Window(options with { Resizable = false });
        var dialog = new LocalDialog(window);
        var controller = await environment.CreateCoreWebView2ControllerAsync(window.Handle);
        dialog._controller = controller;
        controller.DefaultBackgroundColor = Color.FromArgb(21, 25, 36);
        controller.Bounds = window.ClientBounds;
        controller.IsVisible = true;

        var web = controller.CoreWebView2;
        web.Settings.AreDevToolsEnabled = false;
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.AreBrowserAcceleratorKeysEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.IsZoomControlEnabled = false;
        web.Settings.IsPasswordAutosaveEnabled = false;
        web.Settings.IsGeneralAutofillEnabled = false;
        web.NavigationStarting += (_, e) => e.Cancel = dialog._loaded; // once the page is loaded: no further navigation
        var navigated = new TaskCompletionSource();
        web.NavigationCompleted += (_, _) => { dialog._loaded = true; navigated.TrySetResult(); };
        web.NewWindowRequested += (_, e) => e.Handled = true;
        // No permissions for the page.
        web.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
        web.WebMessageReceived += (_, e) =>
        {
            if (JsonNode.Parse(e.WebMessageAsJson) is JsonObject message)
            {
                dialog.Message?.Invoke(message);
            }
        };
        web.NavigateToString(LoadPage(page, data));

        // Show the window once the content is in (or after a second at most).
        await Task.WhenAny(navigated.Task, Task.Delay(1000));
        if (activate)
        {
            window.Show();
            window.BringToFront();
            controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);
        }
        else
        {
            window.ShowWithoutActivating();
        }
        // Nudge the controller after showing the window: position notice, a visibility
        // toggle and a real Bounds change (the same size changes nothing).
        controller.NotifyParentWindowPositionChanged();
        controller.IsVisible = false;
        controller.IsVisible = true;
        var bounds = controller.Bounds;
        controller.Bounds = bounds with { Height = bounds.Height - 1 };
        controller.Bounds = bounds;
        return dialog;
    }

    public void Send(JsonObject msg)
    {
        if (!_closed)
        {
            _controller?.CoreWebView2.PostWebMessageAsJson(msg.ToJsonString());
        }
    }

    public void Close() { if (!_closed) _window.Close(); }

    private static string LoadPage(string page, JsonObject data)
    {
        using var stream = typeof(LocalDialog).Assembly.GetManifestResourceStream("Dialogs." + page)
            ?? throw new InvalidOperationException($"Falta la página {page}.");
        var html = new StreamReader(stream).ReadToEnd();
        // Pages declare "/*DATA*/null" as placeholder; "</" is escaped so the data can't close the script.
        return html.Replace("/*DATA*/null", data.ToJsonString().Replace("</", @"<\/"));
    }
}
