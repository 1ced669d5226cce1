/*
 * Hosts the main app page in a WebView2 view inside the native window, keeps it on the app origin
 * and feeds it the host's state. Each public setter posts its work to the window, where a field is
 * stored and PushState runs. PushState sends the complete state only after the page has sent
 * "ready" and an id is known. Messages from the page come back through OnWebMessage, which either
 * updates state or runs the caller's callbacks on the thread pool. The WebView2 environment
 * created in InitializeAsync is shared with the password dialog, whose edits to AccessPassword
 * raise Changed and trigger another push.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json.Nodes;
using SyriNia.Host.Security;
using SyriNia.Host.Signaling;
using SyriNia.Host.Update;
using Microsoft.Web.WebView2.Core;

namespace SyriNia.Host.Ui;

/// <summary>
/// The main window: shows the app page in WebView2 and pushes the host's state to it.
/// </summary>
internal sealed class AppShell
{
    /// <summary>
    /// Opened in the external browser when the WebView2 runtime is missing.
    /// </summary>
    private const string WebView2DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private readonly Win32Window _window;
    private readonly Uri _appUrl;
    private readonly AccessPassword _password;
    private readonly string _appOrigin;
    /// <summary>
    /// Completed by InitializeAsync, or faulted when the runtime is missing;
    /// OpenPasswordDialogAsync awaits it so dialogs reuse the same environment.
    /// </summary>
    private readonly TaskCompletionSource<CoreWebView2Environment> _environment = new();
    private CoreWebView2Controller? _controller;
    private LocalDialog? _passwordDialog;
    /// <summary>
    /// Set by the page's "ready" message and cleared on every allowed navigation, so state is only
    /// sent to a page that has announced itself.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// While null, PushState sends nothing.
    /// </summary>
    private string? _id;
    private HostStatus _status;
    private bool _incoming;
    private UpdateInfo? _update;
    /// <summary>
    /// Sent unchanged as "updateCheck"; "checking" also blocks repeated check requests.
    /// </summary>
    private string _updateCheck = "idle"; // idle | checking | current | error

    public AppShell(Win32Window window, Uri appUrl, AccessPassword password)
    {
        _window = window;
        _appUrl = appUrl;
        _password = password;
        // Keeps only scheme, host and port, dropping the path; IsAppPage compares against this
        // plus "/".
        _appOrigin = appUrl.GetLeftPart(UriPartial.Authority);
        // Posted like the other setters, so the page receives the new passwordSet.
        password.Changed += () => window.Post(PushState);
    }

    /// <summary>The user asked to end the incoming session.</summary>
    public Action? EndIncomingRequested { get; set; }

    /// <summary>The user agreed to install an available update.</summary>
    public Action<UpdateInfo>? InstallUpdateRequested { get; set; }

    /// <summary>The user asked to check for updates.</summary>
    public Func<Task>? CheckUpdateRequested { get; set; }

    public Task<CoreWebView2Environment> Environment => _environment.Task;

    public async Task InitializeAsync()
    {
        CoreWebView2Environment environment;
        try
        {
            // WebView2 user data in a writable folder of its own.
            var userData = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "SyriNia", "WebView2");
            var options = new CoreWebView2EnvironmentOptions
            {
                // Keep rendering even when the window is reported as occluded.
                AdditionalBrowserArguments = "--disable-features=CalculateNativeWinOcclusion",
            };
            environment = await CoreWebView2Environment.CreateAsync(userDataFolder: userData, options: options);
            _environment.SetResult(environment);

        }
        catch (WebView2RuntimeNotFoundException ex)
        {
            // Faulting the task lets anything awaiting Environment fail instead of waiting
            // forever; 16u is the Win32 error-icon style.
            _environment.TrySetException(ex);
            Win32.MessageBoxW(_window.Handle,
                "SyriNia necesita el componente \"Microsoft Edge WebView2\", que no está instalado en este equipo.\n\n" +
                "Se abrirá la página de descarga de Microsoft.",
                "SyriNia", 16u);
            OpenInBrowser(WebView2DownloadUrl);
            _window.Close();
            return;
        }

        // The field must be set before FitToWindow, which returns early while it is null.
        _controller = await environment.CreateCoreWebView2ControllerAsync(_window.Handle);
        _controller.DefaultBackgroundColor = Color.FromArgb(12, 14, 20);
        FitToWindow();

        _window.Resized += FitToWindow;
        // WebView2 is not told about window moves by itself, so each move is forwarded.
        _window.Moved += () =>
        {
            _controller.NotifyParentWindowPositionChanged();
        };
        _window.Focused += () => _controller.MoveFocus(CoreWebView2MoveFocusReason.Programmatic);

        var web = _controller.CoreWebView2;
        var settings = web.Settings;
        // DevTools only when a debugger is attached.
        settings.AreDevToolsEnabled = Debugger.IsAttached;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;

        // Stay on the app page; anything else opens in the external browser.
        web.NavigationStarting += (_, e) =>
        {
            // App-origin and data: navigations proceed, and each one waits for a fresh "ready"
            // before state is pushed again.
            if (IsAppPage(e.Uri) || e.Uri.StartsWith("data:", StringComparison.Ordinal))
            {
                _uiReady = false; // until the page reports "ready" again
                return;
            }
            // Everything else is cancelled; OpenInBrowser passes on only https addresses, so other
            // schemes are dropped.
            e.Cancel = true;
            OpenInBrowser(e.Uri);
        };
        // target="_blank" links and window.open: always open them in the external browser.
        web.NewWindowRequested += (_, e) =>
        {
            // Marking it handled without supplying a new window suppresses the popup.
            e.Handled = true;
            OpenInBrowser(e.Uri);
        };
        // No permissions for the page.
        web.PermissionRequested += (_, e) =>
            e.State = CoreWebView2PermissionState.Deny;
        // Fullscreen elements of the page fill the whole window.
        web.ContainsFullScreenElementChanged += (_, _) => _window.SetFullscreen(web.ContainsFullScreenElement);

        web.WebMessageReceived += OnWebMessage;
        web.NavigationCompleted += (_, e) =>
        {
            // A navigation cancelled above (external link) also ends here, unsuccessful.
            if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // No network (or unreachable server): our own notice, with automatic retry.
                web.NavigateToString(OfflinePage());
            }
        };
        // After a WebView2 process failure the app page is reloaded, which also resets _uiReady
        // via NavigationStarting.
        web.ProcessFailed += (_, _) => web.Navigate(_appUrl.ToString());

        // The page's "ready" reply to this load triggers the first push.
        web.Navigate(_appUrl.ToString());
    }

    public void SetIdentity(string id)
    {
        // State changes made before the page is ready are not lost, because "ready" resends the
        // whole state.
        _window.Post(() =>
        {
            _id = id;
            PushState();
        });
    }

    public void SetStatus(HostStatus status)
    {
        _window.Post(() =>
        {
            _status = status;
            PushState();
        });
    }

    public void SetIncoming(bool incoming)
    {
        _window.Post(() =>
        {
            _incoming = incoming;
            PushState();
        });
    }

    public void SetUpdateAvailable(UpdateInfo update)
    {
        _window.Post(() =>
        {
            _update = update;
            PushState();
        });
    }

    public void SetUpdateCheck(UpdateCheckResult result)
    {
        _window.Post(() =>
        {
            // UpToDate becomes "current", Failed becomes "error", and any other result becomes
            // "idle", which also ends a "checking" state.
            _updateCheck = result switch
            {
                UpdateCheckResult.UpToDate => "current",
                UpdateCheckResult.Failed => "error",
                _ => "idle",
            };
            PushState();
        });
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // From our page only.
        if (!IsAppPage(e.Source)
            || JsonNode.Parse(e.WebMessageAsJson) is not JsonObject message)
        {
            return;
        }
        // Unknown types fall through with no effect.
        switch ((string?)message["type"])
        {
            case "ready":
                _uiReady = true;
                PushState();
                break;
            case "end-incoming":
                // Callbacks run on the thread pool so host work doesn't block the window; a null
                // callback does nothing.
                Task.Run(() => EndIncomingRequested?.Invoke());
                break;
            case "open-password-settings":
                _ = OpenPasswordDialogAsync();
                break;
            // Only acts when an update has been recorded, passing the update known at that moment.
            case "install-update" when _update is { } update:
                Task.Run(() => InstallUpdateRequested?.Invoke(update));
                break;
            case "check-update":
                // Stays "checking" until SetUpdateCheck reports a result, so repeated clicks start
                // no second check.
                if (_updateCheck != "checking")
                {
                    _updateCheck = "checking";
                    PushState();
                    Task.Run(() => CheckUpdateRequested?.Invoke());
                }
                break;
        }
    }

    private async Task OpenPasswordDialogAsync()
    {
        // Only one password dialog at a time.
        if (_passwordDialog is not null)
        {
            return;
        }

        // The page receives isSet, minLength and allowControl as its initial data.
        var dialog = await LocalDialog.OpenAsync(
            await Environment,
            new WindowOptions("SyriNia — Acceso sin supervisión", 440, 470)
            {
                Owner = _window,
                Placement = WindowPlacement.CenterOnOwner,
            },
            "password.html",
            data: new JsonObject
            {
                ["isSet"] = _password.IsSet,
                ["minLength"] = AccessPassword.MinLength,
                ["allowControl"] = _password.AllowControl,
            },
            activate: true);
        _passwordDialog = dialog;
        // Clearing the field on close lets the next request open a new dialog.
        dialog.Closed += () => _passwordDialog = null;
        dialog.Message += msg =>
        {
            switch ((string?)msg["type"])
            {
                case "save":
                    if (msg["password"] is JsonNode passwordNode)
                    {
                        try
                        {
                            // allowControl defaults to true when absent; an ArgumentException from
                            // Set is sent back to the dialog, which stays open.
                            _password.Set(passwordNode.GetValue<string>(), msg["allowControl"]?.GetValue<bool>() ?? true);
                            dialog.Close();
                        }
                        catch (ArgumentException ex)
                        {
                            dialog.Send(new JsonObject { ["type"] = "error", ["message"] = ex.Message });
                        }
                    }
                    break;
                case "set-control":
                    // Applied only when the message carries a boolean.
                    if (msg["allowControl"]?.GetValue<bool>() is bool changed)
                    {
                        _password.SetAllowControl(changed);
                    }
                    break;
                case "clear":
                    _password.Clear();
                    dialog.Close();
                    break;
                case "cancel":
                    dialog.Close();
                    break;
            }
        };
    }

    /// <summary>The whole state goes at once.</summary>
    private void PushState()
    {
        // Nothing is sent until the page is ready, the controller exists and an identity is known.
        if (!_uiReady || _controller == null || _id == null)
        {
            return;
        }
        var state = new JsonObject
        {
            ["type"] = "host",
            ["id"] = _id,
            ["name"] = System.Environment.MachineName,
            ["user"] = System.Environment.UserName,
            ["status"] = _status.ToString().ToLowerInvariant(),
            ["incoming"] = _incoming,
            ["passwordSet"] = _password.IsSet,
            ["appVersion"] = UpdateChecker.CurrentVersion,
            ["updateCheck"] = _updateCheck,
            ["updateAvailable"] = _update is not null,
            ["updateVersion"] = _update?.Version ?? "",
            ["updateKind"] = _update is { IsInstalled: false } ? "install" : "update",
        };
        _controller.CoreWebView2.PostWebMessageAsJson(state.ToJsonString());
    }

    private void FitToWindow()
    {
        if (_controller == null)
        {
            return;
        }
        // Hidden while minimized, and bounds are left unchanged so the minimized client size is
        // never applied.
        _controller.IsVisible = !_window.IsMinimized;
        if (!_window.IsMinimized)
        {
            _controller.Bounds = _window.ClientBounds;
        }
    }

    private bool IsAppPage(string uri)
        => uri.StartsWith(_appOrigin + "/", StringComparison.OrdinalIgnoreCase);

    private static void OpenInBrowser(string uri)
    {
        // Only https addresses reach the shell; everything else is silently ignored.
        if (uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// $$ makes single braces literal for the CSS, while {{_appUrl}} is interpolated into both the
    /// retry button and the 5000 ms automatic reload.
    /// </summary>
    private string OfflinePage() => $$"""
        <!DOCTYPE html>
        <html lang="es"><head><meta charset="utf-8"><style>
          body { margin: 0; height: 100vh; display: grid; place-items: center; background: #0c0e14; color: #eef0f6; font-family: "Segoe UI", system-ui, sans-serif; text-align: center; }
          p { color: #9aa3b8; } button { margin-top: 12px; padding: 10px 20px; border: 0; border-radius: 10px; background: #7189ff; color: #fff; font: inherit; font-weight: 600; cursor: pointer; }
        </style></head><body><div>
          <h2>Sin conexión a internet</h2>
          <p>SyriNia necesita internet para funcionar. Se reintentará automáticamente.</p>
          <button onclick="location.href='{{_appUrl}}'">Reintentar ahora</button>
        </div><script>setTimeout(() => location.href = '{{_appUrl}}', 5000);</script></body></html>
        """;
}
