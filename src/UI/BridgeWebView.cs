/*
 * Hosts a WebView2 that loads the server's /app page with the auth token, and relays between that
 * page and the shared BridgeConnectionManager. Outbound, bridge changes are pushed as calls to
 * optional window functions, but only when the state fingerprint or connection status differs from
 * the last push. Inbound, page messages are JSON objects with an action field that map to bridge
 * commands, disconnect, or update checks and installs. LoadSession stores the URL and token.
 * Navigation happens once the core is ready: at the end of initialization in the Load handler, or
 * immediately if it already is.
 */
namespace Cursormote.UI;

using System.Text.Json;
using Cursormote.Bridge;
using Cursormote.Models;
using Cursormote.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

public sealed class BridgeWebView : UserControl
{
    private readonly WebView2 _webView;
    private string _serverUrl;
    private string _authToken;
    /// <summary>
    /// Fingerprint and status from the last push; a push is skipped while both match. The status is
    /// nullable so it can be reset to force a push.
    /// </summary>
    private string _lastFingerprint;
    private ConnectionStatus? _lastStatus;
    private readonly UpdateService _updateService;

    public event Action? DisconnectRequested;
    public event Action<bool>? AutoUpdateChanged;

    public BridgeWebView(UpdateService updateService)
    {
        _webView = new WebView2 { Dock = DockStyle.Fill };
        _serverUrl = "";
        _authToken = "";
        _lastFingerprint = "";
        _updateService = updateService;
        Controls.Add(_webView);

        // The core is created on Load, so a LoadSession call before that only stores the session
        // for InitializeAsync to use.
        Load += async (_, _) => await InitializeAsync();
        BridgeConnectionManager.Instance.Changed += PushStateIfNeeded;
    }

    public void LoadSession(string serverUrl, string authToken)
    {
        // Identical credentials are ignored, so repeated refreshes do not trigger a reload.
        if (serverUrl == _serverUrl && authToken == _authToken)
        {
            return;
        }

        _serverUrl = serverUrl;
        _authToken = authToken;
        if (_webView.CoreWebView2 is not null)
        {
            _ = NavigateAsync();
        }
    }

    private async Task InitializeAsync()
    {
        try
        {
            await _webView.EnsureCoreWebView2Async();
            _webView.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _webView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            // The bridge script runs on every new document before the page's own scripts,
            // including after each navigation.
            _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScriptInjector.BridgeScript);
            _webView.CoreWebView2.WebMessageReceived += OnWebMessage;
            _webView.CoreWebView2.PermissionRequested += OnPermissionRequested;
            // Pop-ups never open inside the view. http and https links go to the default browser,
            // and other schemes or launch failures are dropped.
            _webView.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                try
                {
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var link) && (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps))
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
                }
                catch
                {
                    // ignore
                }
            };
            _webView.CoreWebView2.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                {
                    _lastStatus = null; // a new document has no state yet
                    PushStateIfNeeded();
                    return;
                }

                _serverUrl = ""; // load the session again on the next refresh
                ShowLoadError(e.WebErrorStatus.ToString());
            };

            // Covers a LoadSession that arrived before the core was ready.
            if (!string.IsNullOrWhiteSpace(_serverUrl))
            {
                await NavigateAsync();
            }
        }
        catch (Exception ex)
        {
            ShowLoadError(ex.Message);
        }
    }

    private async Task NavigateAsync()
    {
        var url = BuildAppUrl(_serverUrl, _authToken);
        if (_webView.CoreWebView2 is not { } core)
        {
            return;
        }

        core.Navigate(url);
    }

    private static string BuildAppUrl(string serverUrl, string authToken)
    {
        var baseUrl = serverUrl.Trim().TrimEnd('/');
        if (!baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            baseUrl = "http://" + baseUrl;
        }

        var version = UpdateService.CurrentVersionName.Replace(".", "");

        var escaped = Uri.EscapeDataString(authToken);
        return $"{baseUrl}/app?token={escaped}&v={version}";
    }

    /// <summary>
    /// Marshals to the UI thread and does nothing before the core exists.
    /// </summary>
    private void PushStateIfNeeded()
    {
        if (InvokeRequired)
        {
            BeginInvoke(PushStateIfNeeded);
            return;
        }

        if (_webView.CoreWebView2 is not { } core)
        {
            return;
        }

        var bridge = BridgeConnectionManager.Instance;
        var state = bridge.CursorState;
        var fingerprint = StateJson.Fingerprint(state);
        var status = bridge.ConnectionStatus;

        if (fingerprint == _lastFingerprint && status == _lastStatus)
        {
            return;
        }

        _lastFingerprint = fingerprint;
        _lastStatus = status;

        // The serialized state is passed as a JavaScript literal. The optional call makes it a
        // no-op if the page has not defined the function.
        var stateJson = JsonSerializer.Serialize(StateJson.ForWebView(state));
        _ = core.ExecuteScriptAsync($"window.CurzordroidNativeState?.({stateJson});");
        // The status is sent upper-cased; for example, Connected becomes 'CONNECTED'.
        _ = core.ExecuteScriptAsync($"window.CurzordroidNativeSocketStatus?.('{status.ToString().ToUpperInvariant()}');");

        // Attention marks the current chat unread with no argument. Otherwise a completed task's
        // title is serialized to a JSON string literal so quotes in it stay inside the argument.
        if (bridge.AttentionRequired is not null)
        {
            _ = core.ExecuteScriptAsync("window.CurzordroidMarkChatUnread?.();");
        }
        else if (bridge.TaskCompleted?.ChatTitle is { } chatTitle)
        {
            var title = JsonSerializer.Serialize(chatTitle);
            _ = core.ExecuteScriptAsync($"window.CurzordroidMarkChatUnread?.({title});");
        }
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Bad JSON, a non-string message or a missing event property throws and is swallowed
            // by the catch below; messages with no action are ignored.
            using var doc = JsonDocument.Parse(e.TryGetWebMessageAsString());
            var root = doc.RootElement;
            if (!root.TryGetProperty("action", out var actionElement))
            {
                return;
            }

            var action = actionElement.GetString();
            switch (action)
            {
                case "disconnect":
                    DisconnectRequested?.Invoke();
                    break;
                case "emitCommand":
                    var eventName = root.GetProperty("event").GetString() ?? "";
                    var data = root.TryGetProperty("dataJson", out var dataEl) ? dataEl.GetString() ?? "{}" : "{}";
                    // The bridge callback may run off the UI thread, so the result is posted back
                    // before it is reported to the page.
                    BridgeConnectionManager.Instance.HandleBridgeCommand(eventName, data, (ok, err) => BeginInvoke(() =>
                    {
                        var errJson = JsonSerializer.Serialize(err ?? "");
                        _ = _webView.CoreWebView2?.ExecuteScriptAsync(
                            $"window.CurzordroidCommandResult?.({(ok ? "true" : "false")}, {errJson});");
                    }));
                    break;
                case "setAutoUpdate":
                    if (root.TryGetProperty("enabled", out var enabledEl))
                    {
                        // GetBoolean throws on a non-boolean value, which the outer catch absorbs.
                        _updateService.AutoUpdateEnabled = enabledEl.GetBoolean();
                        AutoUpdateChanged?.Invoke(_updateService.AutoUpdateEnabled);
                    }

                    break;
                case "checkForUpdate":
                    _ = HandleCheckForUpdateAsync();
                    break;
                case "downloadUpdate":
                    _ = HandleDownloadUpdateAsync();
                    break;
                case "installUpdate":
                    _updateService.InstallPendingUpdate();
                    break;
            }
        }
        catch (Exception)
        {
            // ignore malformed bridge messages
        }
    }

    private async Task HandleCheckForUpdateAsync()
    {
        // Reports a checking status first, then inserts the service's JSON result into the script
        // unchanged.
        await _webView.CoreWebView2.ExecuteScriptAsync("window.CurzordroidUpdateResult?.({\"status\":\"checking\"});");
        var result = await _updateService.CheckForUpdateJsonAsync();
        await _webView.CoreWebView2.ExecuteScriptAsync($"window.CurzordroidUpdateResult?.({result});");
    }

    private async Task HandleDownloadUpdateAsync()
    {
        await _updateService.DownloadUpdateAsync();

        // Any state other than ready-to-install or error is reported as still downloading.
        var result = _updateService.State switch
        {
            UpdateUiState.ReadyToInstall => "{\"status\":\"ready\"}",
            UpdateUiState.Error => JsonSerializer.Serialize(
                new { status = "error", message = _updateService.ErrorMessage }),
            _ => "{\"status\":\"downloading\"}"
        };
        await _webView.CoreWebView2.ExecuteScriptAsync($"window.CurzordroidUpdateResult?.({result});");
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Microphone and camera requests are granted without a prompt; other permission kinds keep
        // their default handling.
        if (e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera)
        {
            e.State = CoreWebView2PermissionState.Allow;
        }
    }

    private void ShowLoadError(string message)
    {
        // The message is HTML-encoded before it is placed in the page.
        var html = $@"<html><body style=""margin:0;background:#000;color:#ececec;font-family:sans-serif;display:flex;align-items:center;justify-content:center;height:100vh;text-align:center;padding:24px"">
<div><h2 style=""color:#fff;font-size:18px"">Connection failed</h2>
<p style=""color:#8e8e93;font-size:14px"">{System.Net.WebUtility.HtmlEncode(message)}</p>
<p style=""color:#808080;font-size:13px"">Check Tailscale VPN and run scripts\start-all.bat on the host PC.</p></div>
</body></html>";
        _webView.CoreWebView2?.NavigateToString(html);
    }

    /// <summary>
    /// Returns a completed task when the core is not yet initialized.
    /// </summary>
    public Task ExecuteReconnectScriptAsync() =>
        _webView.CoreWebView2?.ExecuteScriptAsync("window.CurzordroidReconnect?.();")
        ?? Task.CompletedTask;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The handler on the singleton bridge is removed so it does not call into the disposed
            // control.
            BridgeConnectionManager.Instance.Changed -= PushStateIfNeeded;
            _webView.Dispose();
        }

        base.Dispose(disposing);
    }
}
