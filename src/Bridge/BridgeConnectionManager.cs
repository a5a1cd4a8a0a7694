/*
 * Keeps one process-wide link to the relay through a BridgeClient and copies each client event
 * into a read-only property, raising Changed after every update so the UI can re-read the
 * properties. Connect drops any previous client and wires the new one before starting it.
 * Disconnect removes the client and resets the connection state. HandleBridgeCommand turns a named
 * command with a JSON payload into the matching client call and reports the outcome through the
 * deliver callback.
 */
using System.Text.Json;
using Cursormote.Models;

namespace Cursormote.Bridge;

/// <summary>Native connection to relay — WebView used only for UI.</summary>
public sealed class BridgeConnectionManager
{
    /// <summary>
    /// The private constructor below makes this the only instance.
    /// </summary>
    public static BridgeConnectionManager Instance { get; } = new();

    public ConnectionStatus ConnectionStatus { get; private set; } = ConnectionStatus.Disconnected;
    public CursorState CursorState { get; private set; } = new();
    public string? ErrorMessage { get; private set; }
    public AttentionEvent? AttentionRequired { get; private set; }
    /// <summary>
    /// Cleared only by ClearTaskCompleted or Disconnect; a new Connect leaves it as it was.
    /// </summary>
    public TaskCompletedEvent? TaskCompleted { get; private set; }

    /// <summary>
    /// Carries no payload: subscribers read the properties again after each raise.
    /// </summary>
    public event Action? Changed;

    public bool IsConnected => ConnectionStatus == ConnectionStatus.Connected;

    /// <summary>
    /// Kept after Disconnect, so LastConfig still returns the URL and token most recently passed to
    /// Connect.
    /// </summary>
    private ConnectionConfig _lastConfig = new();
    /// <summary>
    /// Null before the first Connect and after Disconnect. Every command call below uses ?., so
    /// while it is null the call is skipped and deliver is never invoked.
    /// </summary>
    private BridgeClient? _client;

    private BridgeConnectionManager() { }

    public void Connect(string serverUrl, string authToken)
    {
        _lastConfig = new ConnectionConfig { ServerUrl = serverUrl, AuthToken = authToken };
        // The old client is disposed before the replacement is created, so at most one client is
        // held.
        _client?.Dispose();
        _client = new BridgeClient();

        // All handlers are attached before _client.Connect runs at the end, so any event the
        // client raises while connecting already reaches these properties.
        _client.StatusChanged += (status, _) =>
        {
            ConnectionStatus = status;
            Notify();
        };
        _client.StateUpdated += state =>
        {
            CursorState = state;
            Notify();
        };
        _client.Error += msg =>
        {
            // No method in this class clears ErrorMessage, Disconnect included.
            ErrorMessage = msg;
            Notify();
        };
        _client.AttentionRequired += ev =>
        {
            AttentionRequired = ev;
            Notify();
        };
        _client.AttentionCleared += () =>
        {
            AttentionRequired = null;
            Notify();
        };
        _client.TaskCompleted += ev =>
        {
            TaskCompleted = ev;
            Notify();
        };

        _client.Connect(serverUrl, authToken);
    }

    public ConnectionConfig LastConfig => _lastConfig;

    /// <summary>
    /// Resets the status, state, attention and task fields, then raises Changed once, so
    /// subscribers never see a half-reset state. ErrorMessage and LastConfig stay as they were.
    /// </summary>
    public void Disconnect()
    {
        _client?.Dispose();
        _client = null;
        ConnectionStatus = ConnectionStatus.Disconnected;
        CursorState = new CursorState();
        AttentionRequired = null;
        TaskCompleted = null;
        Notify();
    }

    public void ClearTaskCompleted()
    {
        TaskCompleted = null;
        Notify();
    }

    public void HandleBridgeCommand(string eventName, string dataJson, Action<bool, string>? deliver)
    {
        JsonElement data;
        try
        {
            // Blank input such as " " becomes "{}", so every TryGetProperty below fails and each
            // argument falls back to its default.
            data = JsonDocument.Parse(string.IsNullOrWhiteSpace(dataJson) ? "{}" : dataJson).RootElement;
        }
        catch
        {
            // Unparseable JSON is treated like an empty object instead of failing the command.
            data = JsonDocument.Parse("{}").RootElement;
        }

        switch (eventName)
        {
            case "command:send_message":
                // A missing text becomes "". Images are passed on as the raw JsonElement, and
                // delivery is null when absent.
                _client?.SendMessage(
                    data.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "",
                    data.TryGetProperty("images", out var imgs) ? imgs : null,
                    data.TryGetProperty("delivery", out var d) ? d.GetString() : null,
                    deliver);
                break;
            case "command:queue_follow_up":
                _client?.QueueFollowUp(
                    data.TryGetProperty("text", out var ft) ? ft.GetString() ?? "" : "",
                    data.TryGetProperty("images", out var fimgs) ? fimgs : null,
                    deliver);
                break;
            case "command:approve":
                // With no label property the client receives null.
                _client?.Approve(data.TryGetProperty("label", out var approveLabel) ? approveLabel.GetString() : null, deliver);
                break;
            case "command:reject":
                _client?.Reject(data.TryGetProperty("label", out var rejectLabel) ? rejectLabel.GetString() : null, deliver);
                break;
            case "command:approve_all":
                _client?.ApproveAll(deliver);
                break;
            case "command:switch_tab":
                _client?.SwitchTab(data.TryGetProperty("tabTitle", out var tt) ? tt.GetString() ?? "" : "", deliver);
                break;
            case "command:switch_window":
                _client?.SwitchWindow(data.TryGetProperty("windowId", out var wid) ? wid.GetString() ?? "" : "", deliver);
                break;
            case "command:new_chat":
                _client?.NewChat(deliver);
                break;
            case "command:composer_action":
                // Action and id default to "" when absent, while parent stays null.
                _client?.ComposerAction(
                    data.TryGetProperty("action", out var ca) ? ca.GetString() ?? "" : "",
                    data.TryGetProperty("id", out var cid) ? cid.GetString() ?? "" : "",
                    data.TryGetProperty("parent", out var cp) ? cp.GetString() : null,
                    deliver);
                break;
            case "command:sidebar_action":
                _client?.SidebarAction(
                    data.TryGetProperty("action", out var sa) ? sa.GetString() ?? "" : "",
                    data.TryGetProperty("sectionName", out var sn) ? sn.GetString() : null,
                    deliver);
                break;
            case "command:pin_chat":
                _client?.PinChat(
                    data.TryGetProperty("tabTitle", out var pt) ? pt.GetString() ?? "" : "",
                    data.TryGetProperty("chatId", out var pid) ? pid.GetString() : null,
                    deliver);
                break;
            case "command:unpin_chat":
                _client?.UnpinChat(
                    data.TryGetProperty("tabTitle", out var up) ? up.GetString() ?? "" : "",
                    data.TryGetProperty("chatId", out var uid) ? uid.GetString() : null,
                    deliver);
                break;
            case "chat:pin":
                // Pinning is the default. {} calls PinChat, and {"pinned":false} calls UnpinChat
                // with the same title and chatId.
                var pinned = !data.TryGetProperty("pinned", out var pf) || pf.GetBoolean();
                var title = data.TryGetProperty("tabTitle", out var tp) ? tp.GetString() ?? "" : "";
                var chatId = data.TryGetProperty("chatId", out var cpid) ? cpid.GetString() : null;
                if (pinned)
                    _client?.PinChat(title, chatId, deliver);
                else
                    _client?.UnpinChat(title, chatId, deliver);
                break;
            default:
                // Unknown event names still answer the caller, with false and the event name in
                // the message.
                deliver?.Invoke(false, $"Command not supported via native bridge: {eventName}");
                break;
        }
    }

    /// <summary>
    /// Approve and Reject pass a null label, the same as a command without "label".
    /// </summary>
    public void Approve(Action<bool, string>? callback = null) =>
        _client?.Approve(null, callback);

    public void Reject(Action<bool, string>? callback = null) =>
        _client?.Reject(null, callback);

    public void SwitchTab(string tab, Action<bool, string>? callback = null) =>
        _client?.SwitchTab(tab, callback);

    /// <summary>
    /// With no subscribers, the ?. makes this do nothing.
    /// </summary>
    private void Notify() => Changed?.Invoke();
}
