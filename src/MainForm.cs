/*
 * Runs the app window, showing a connect panel while the bridge is not connected and a web view
 * once it is, with a tray icon that keeps the app alive when the user closes the window. Every
 * pairing path (deep link, QR scan, manual code, quick reconnect) ends in Connect, which saves the
 * host and token, starts the shared BridgeConnectionManager and loads the web session. Bridge
 * state changes are marshalled onto the UI thread. RefreshUi then redraws from current state, and
 * HandleBackgroundNotifications raises toasts while the app is in the background. _pairingError is
 * shared across these paths: a failure sets it, and it overrides the bridge's own error until a
 * new attempt clears it.
 */
namespace Cursormote;

using Cursormote.Bridge;
using Cursormote.Models;
using Cursormote.Pairing;
using Cursormote.Services;
using Cursormote.Settings;
using Cursormote.UI;

public sealed class MainForm : Form
{
    private readonly SettingsStore _settings;
    private readonly ConnectPanel _connectPanel;
    private readonly BridgeWebView _webView;
    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _trayMenu;
    /// <summary>
    /// Message from the last pairing or connect attempt; when non-null it is shown in place of the
    /// bridge's error message.
    /// </summary>
    private string? _pairingError;
    private bool _isPairing;
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Chat title picked from a toast's view action; RefreshUi consumes it once, clears it and
    /// switches the bridge to that tab.
    /// </summary>
    private string? _pendingViewChat;
    private readonly NotificationService _notifications = new();

    public MainForm(SettingsStore settings, string? deepLink = null)
    {
        _settings = settings;
        // Copied before the startup update check below, so that check sees the saved preference.
        _updateService.AutoUpdateEnabled = settings.AutoUpdateEnabled;
        Text = "Cursormote";
        Size = new Size(1100, 780);
        MinimumSize = new Size(480, 640);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.Black;
        Icon = LoadAppIcon();

        _connectPanel = new ConnectPanel { Visible = true };
        // Starts hidden; RefreshUi flips the visibility of this control and the connect panel
        // together by connection status.
        _webView = new BridgeWebView(_updateService) { Visible = false, Dock = DockStyle.Fill };
        _webView.DisconnectRequested += Disconnect;
        // A toggle made inside the web page is written straight back to the settings file.
        _webView.AutoUpdateChanged += enabled =>
        {
            _settings.AutoUpdateEnabled = enabled;
            _settings.Save();
        };
        _connectPanel.ScanQrRequested += OnScanQr;
        _connectPanel.ManualPairRequested += OnManualPair;
        _connectPanel.QuickReconnectRequested += QuickReconnect;
        _connectPanel.EnableTailscaleRequested += () => TailscaleHelper.OpenTailscale();

        Controls.Add(_webView);
        Controls.Add(_connectPanel);

        _trayMenu = new ContextMenuStrip();
        _trayMenu.Items.Add("Show", null, (_, _) => ShowFromTray());
        _trayMenu.Items.Add("Disconnect", null, (_, _) => Disconnect());
        // Hiding the icon before exiting removes it from the notification area immediately.
        _trayMenu.Items.Add("Exit", null, (_, _) =>
        {
            _tray.Visible = false;
            Application.Exit();
        });

        // The Exit lambda above reads _tray only when clicked, after this assignment has run.
        _tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = "Cursormote",
            Visible = true,
            ContextMenuStrip = _trayMenu
        };
        _tray.DoubleClick += (_, _) => ShowFromTray();

        // Of these subscriptions, only the bridge's Changed handler is removed in Dispose.
        BridgeConnectionManager.Instance.Changed += OnBridgeChanged;
        _notifications.ToastAction += OnToastAction;
        AppVisibility.Changed += OnVisibilityChanged;
        // Update events can arrive off the UI thread, so the refresh is posted to the form's
        // thread.
        _updateService.Changed += () =>
        {
            BeginInvoke(RefreshUi);
        };
        FormClosing += OnFormClosing;
        // On activation, the page is asked to reconnect its socket, but only while the web view is
        // shown and has a window handle.
        Activated += (_, _) =>
        {
            AppVisibility.EnterForeground();
            if (_webView.Visible && _webView.IsHandleCreated)
            {
                _ = _webView.ExecuteReconnectScriptAsync();
            }
        };
        Deactivate += (_, _) => AppVisibility.LeaveForeground();

        RefreshUi();
        _ = Handle; // created here, so events from other threads can marshal to this thread from now on
        // Automatic startup check, passed as non-manual.
        _ = _updateService.CheckForUpdatesAsync(manual: false);

        // A deep link wins over saved credentials; with neither, the connect panel waits for the
        // user.
        if (!string.IsNullOrWhiteSpace(deepLink))
        {
            _ = PairFromRawAsync(deepLink!);
        }
        else if (!string.IsNullOrWhiteSpace(_settings.ServerUrl) && !string.IsNullOrWhiteSpace(_settings.AuthToken))
        {
            QuickReconnect();
        }
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // Only a user close is turned into a hide; Application.Exit from the tray menu and other
        // close reasons still close the form.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
    }

    private void ShowFromTray()
    {
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void OnBridgeChanged()
    {
        // Changed can fire on any thread; the method re-posts itself to the UI thread and runs
        // from there.
        if (InvokeRequired)
        {
            BeginInvoke(OnBridgeChanged);
            return;
        }

        RefreshUi();
        HandleBackgroundNotifications();
    }

    /// <summary>
    /// Everything is derived from current bridge state and settings, so it can be called as often
    /// as needed after each step.
    /// </summary>
    private void RefreshUi()
    {
        var bridge = BridgeConnectionManager.Instance;
        var connected = bridge.ConnectionStatus == ConnectionStatus.Connected;
        _connectPanel.Visible = !connected;
        _webView.Visible = connected;

        // The Tailscale hint checks ServerUrl, or the saved PC hostname when ServerUrl is blank.
        var hostname = _settings.ServerUrl.IfBlank(_settings.PcHostname);
        var showTailscaleHint = TailscaleHelper.IsTailscaleHost(hostname) && !TailscaleHelper.IsVpnActive();

        _connectPanel.Bind(
            _settings.Config,
            bridge.ConnectionStatus,
            _pairingError ?? bridge.ErrorMessage,
            showTailscaleHint);
        var state = bridge.CursorState;
        // Shows the workspace of the window whose Id matches ActiveWindowId; if none matches, the
        // text reads "Cursormote — Connected".
        _tray.Text = connected
            ? $"Cursormote — {state.Windows.FirstOrDefault(w => w.Id == state.ActiveWindowId)?.WorkspaceName ?? "Connected"}"
            : "Cursormote — disconnected";

        // LoadSession returns early when the URL and token are unchanged, so repeated refreshes do
        // not reload the page.
        if (connected && !string.IsNullOrWhiteSpace(_settings.ServerUrl))
        {
            _webView.LoadSession(_settings.ServerUrl, _settings.AuthToken);
        }

        if (_pendingViewChat is { } chatTitle)
        {
            _pendingViewChat = null;
            bridge.SwitchTab(chatTitle);
        }
    }

    /// <summary>
    /// Toasts are raised only while the app is in the background. A pending attention event, a
    /// positive approval count or an agent status of waiting_approval each show the approval toast.
    /// Otherwise any approval toast is cancelled.
    /// </summary>
    private void HandleBackgroundNotifications()
    {
        if (AppVisibility.IsInForeground)
        {
            return;
        }

        var bridge = BridgeConnectionManager.Instance;
        var state = bridge.CursorState;

        var attention = bridge.AttentionRequired;
        if (attention is not null
            || state.PendingApprovalCount > 0 || state.AgentStatus == "waiting_approval")
        {
            // When the bridge has no attention event, one is built from the current state so the
            // toast still has counts and a workspace name.
            var evt = attention ?? new AttentionEvent
            {
                PendingApprovalCount = state.PendingApprovalCount,
                AgentActivityText = state.AgentActivityText,
                WorkspaceName = state.Windows.FirstOrDefault(w => w.Id == state.ActiveWindowId)?.WorkspaceName
            };

            _notifications.ShowApprovalNotification(evt, state.ActiveChatTab);
        }
        else
        {
            _notifications.CancelApprovalNotification();
        }

        // The completed task is cleared after its toast so the next Changed event does not show it
        // again.
        if (bridge.TaskCompleted is { } completed)
        {
            _notifications.ShowTaskCompletedNotification(completed.WorkspaceName, completed.ChatTitle);
            bridge.ClearTaskCompleted();
        }
    }

    private void OnVisibilityChanged(bool inForeground)
    {
        if (inForeground)
        {
            // Coming back to the foreground runs an update check flagged as manual.
            _ = _updateService.CheckForUpdatesAsync(manual: true);
        }
    }

    private void OnToastAction(string action, string chatTitle)
    {
        // Toast callbacks are posted to the UI thread, and the window is shown before any action;
        // an unknown action only shows the window.
        BeginInvoke(() =>
        {
            ShowFromTray();
            switch (action)
            {
                case "approve":
                    // The approval toast is cancelled only on success; a failed approve or reject
                    // leaves it up.
                    BridgeConnectionManager.Instance.Approve((ok, _) =>
                    {
                        if (ok)
                        {
                            _notifications.CancelApprovalNotification();
                        }
                    });
                    break;
                case "reject":
                    BridgeConnectionManager.Instance.Reject((ok, _) =>
                    {
                        if (ok)
                        {
                            _notifications.CancelApprovalNotification();
                        }
                    });
                    break;
                case "view":
                    // The tab switch happens inside RefreshUi through _pendingViewChat.
                    _pendingViewChat = chatTitle;
                    RefreshUi();
                    break;
            }
        });
    }

    private void OnScanQr()
    {
        using var scanner = new QrScannerForm();
        if (scanner.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(scanner.ScannedText))
        {
            _ = PairFromRawAsync(scanner.ScannedText!);
        }
    }

    private void OnManualPair()
    {
        // Pre-filled with the saved PC hostname followed by :3847.
        using var dialog = new ManualPairForm(_settings.PcHostname + ":3847");
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _ = PairWithCodeAsync(dialog.Host, dialog.Code);
    }

    /// <summary>
    /// Clears the error and refreshes before parsing, then resolves the parsed request over the
    /// network. On success it connects; on failure it shows the result's error or "Pairing failed".
    /// </summary>
    private async Task PairFromRawAsync(string raw)
    {
        _isPairing = true;
        _pairingError = null;
        RefreshUi();

        // Null means the text is not a pairing payload, and no network call is made.
        var request = PairingParser.Parse(raw);
        if (request is null)
        {
            _pairingError = "Unrecognized pairing QR code";
            _isPairing = false;
            RefreshUi();
            return;
        }

        var result = await PairingClient.ResolveAsync(request);
        _isPairing = false;

        // Success needs Ok plus a non-blank server URL and token; anything short of that counts as
        // a failure.
        if (result.Ok && !string.IsNullOrWhiteSpace(result.ServerUrl) && !string.IsNullOrWhiteSpace(result.Token))
        {
            Connect(result.ServerUrl!, result.Token!);
        }
        else
        {
            _pairingError = result.Error ?? "Pairing failed";
            RefreshUi();
        }
    }

    private async Task PairWithCodeAsync(string host, string code)
    {
        // Blank input is rejected before any hint check or network call.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(code))
        {
            _pairingError = "Enter host and 6-digit pairing code";
            RefreshUi();
            return;
        }

        // A non-null hint blocks pairing and is shown as the error message instead.
        var hint = TailscaleHelper.ConnectHint(host);
        if (hint is not null)
        {
            _pairingError = hint;
            RefreshUi();
            return;
        }

        _isPairing = true;
        _pairingError = null;
        RefreshUi();

        var result = await PairingClient.ExchangeCodeAsync(host, code);
        _isPairing = false;

        if (result.Ok && !string.IsNullOrWhiteSpace(result.ServerUrl) && !string.IsNullOrWhiteSpace(result.Token))
        {
            Connect(result.ServerUrl!, result.Token!);
        }
        else
        {
            _pairingError = result.Error ?? "Pairing failed";
            RefreshUi();
        }
    }

    private void QuickReconnect()
    {
        // Quick reconnect needs both a saved URL and a saved token.
        if (string.IsNullOrWhiteSpace(_settings.ServerUrl) || string.IsNullOrWhiteSpace(_settings.AuthToken))
        {
            _pairingError = "Pair once with QR code first";
            RefreshUi();
            return;
        }

        Connect(_settings.ServerUrl, _settings.AuthToken, fromReconnect: true);
    }

    /// <summary>
    /// Trims and validates the credentials. A new connection must pass the Tailscale hint check,
    /// while a reconnect skips it and clears the old error. It then saves the credentials, starts
    /// the bridge, loads the page and refreshes.
    /// </summary>
    private void Connect(string serverUrl, string authToken, bool fromReconnect = false)
    {
        var url = serverUrl.Trim();
        var token = authToken.Trim();
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
        {
            _pairingError = "Server URL and token are required";
            RefreshUi();
            return;
        }

        if (!fromReconnect)
        {
            var hint = TailscaleHelper.ConnectHint(url);
            if (hint is not null)
            {
                _pairingError = hint;
                RefreshUi();
                return;
            }
        }
        else
        {
            _pairingError = null;
        }

        // Saved before connecting, so the next launch's quick reconnect uses these values.
        _settings.SavePairedHost(url, token);
        BridgeConnectionManager.Instance.Connect(url, token);
        _webView.LoadSession(url, token);
        RefreshUi();
    }

    private void Disconnect()
    {
        BridgeConnectionManager.Instance.Disconnect();
        RefreshUi();
    }

    /// <summary>
    /// A missing or unreadable icon yields null, and the tray then falls back to
    /// SystemIcons.Application.
    /// </summary>
    private static Icon? LoadAppIcon()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
            return File.Exists(path) ? new Icon(path) : null;
        }
        catch
        {
            return null;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The bridge is a singleton that outlives the form, so its handler is removed here;
            // otherwise it would still reference the disposed form.
            BridgeConnectionManager.Instance.Changed -= OnBridgeChanged;
            _tray.Dispose();
            _trayMenu.Dispose();
        }

        base.Dispose(disposing);
    }
}

internal static class StringExt
{
    /// <summary>
    /// Null, empty or whitespace values return the fallback; for example, "  " with fallback "pc"
    /// gives "pc".
    /// </summary>
    public static string IfBlank(this string? value, string fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
