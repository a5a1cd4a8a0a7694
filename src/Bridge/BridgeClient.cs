/*
 * Keeps a Socket.IO connection to a bridge server and turns its pushed events into typed state and
 * notifications. Connect registers handlers for the server's events. "state:full" replaces the
 * cached CursorState, and "state:patch" is parsed on top of that cache and then merged into it.
 * Attention and task events are forwarded as they arrive. The public command methods build small
 * dictionaries and send them through EmitCommand, which reports the server's acknowledgement to an
 * optional callback. The cached state is shared between socket callbacks and Disconnect and is
 * guarded by a single lock.
 */
using System.Text.Json;
using Cursormote.Models;
using SocketIOClient;

namespace Cursormote.Bridge;

public sealed class BridgeClient : IDisposable
{
    /// <summary>
    /// Null before the first Connect and after Disconnect; EmitCommand checks this to refuse
    /// commands when there is no socket.
    /// </summary>
    private SocketIO? _socket;
    /// <summary>
    /// Last merged state. Guarded by _lock and replaced as a whole object, not edited in place, by
    /// the code here, so a reference read under the lock stays a consistent snapshot.
    /// </summary>
    private CursorState _currentState = new();
    private readonly object _lock = new();

    /// <summary>
    /// Second argument is an optional human-readable detail, such as "Reconnecting..." or an error
    /// message.
    /// </summary>
    public event Action<ConnectionStatus, string?>? StatusChanged;
    public event Action<CursorState>? StateUpdated;
    public event Action<string>? Error;
    public event Action<AttentionEvent>? AttentionRequired;
    public event Action? AttentionCleared;
    public event Action<TaskCompletedEvent>? TaskCompleted;

    public void Connect(string serverUrl, string authToken)
    {
        // Tears down any previous socket and resets the cached state first, so calling Connect
        // again switches servers cleanly instead of stacking handlers on an old socket.
        Disconnect();
        StatusChanged?.Invoke(ConnectionStatus.Connecting, null);

        try
        {
            var url = NormalizeUrl(serverUrl);
            var token = authToken.Trim();
            // A malformed URL throws here, and the catch below turns it into an Error status
            // instead of letting the exception escape.
            var uri = new Uri(url);

            // Reconnection never gives up: delays start at 1000 ms and are capped at 10000 ms. The
            // token travels in the Socket.IO auth payload rather than in the URL.
            _socket = new SocketIO(uri, new SocketIOOptions
            {
                Path = "/socket.io",
                Reconnection = true,
                ReconnectionAttempts = int.MaxValue,
                ReconnectionDelay = 1000,
                ReconnectionDelayMax = 10000,
                ConnectionTimeout = TimeSpan.FromSeconds(20),
                Auth = new { authToken = token },
            });

            _socket.OnConnected += (_, _) => { StatusChanged?.Invoke(ConnectionStatus.Connected, null); };
            _socket.OnDisconnected += (_, reason) =>
            {
                // "io client disconnect" is the reason Socket.IO gives when this client closed the
                // socket itself. Any other reason means the library will retry, so the status goes
                // back to Connecting.
                if (reason == "io client disconnect")
                    StatusChanged?.Invoke(ConnectionStatus.Disconnected, null);
                else
                    StatusChanged?.Invoke(ConnectionStatus.Connecting, "Reconnecting...");
            };
            _socket.OnError += (_, e) =>
            {
                StatusChanged?.Invoke(ConnectionStatus.Error, e);
                Error?.Invoke(e);
            };

            // A full snapshot replaces the cache outright. A payload that fails to parse is
            // dropped and the previous state stays.
            _socket.On("state:full", response =>
            {
                var state = ParseState(response.GetValue<JsonElement>(0));
                if (state == null) return;
                lock (_lock) { _currentState = state; }
                StateUpdated?.Invoke(state);
            });

            _socket.On("state:patch", response =>
            {
                // The patch is built on a snapshot of the current state taken inside ParseState,
                // then merged into whatever is current when the lock is taken again on the next
                // line.
                var patch = ParseState(response.GetValue<JsonElement>(0), partial: true);
                if (patch == null) return;
                CursorState merged;
                lock (_lock) { _currentState = MergeState(_currentState, patch); merged = _currentState; }
                // Handlers get the merged result captured inside the lock and are invoked after
                // the lock is released.
                StateUpdated?.Invoke(merged);
            });

            _socket.On("attention:required", response =>
            {
                var att = ParseAttention(response.GetValue<JsonElement>(0));
                if (att != null) AttentionRequired?.Invoke(att);
            });

            _socket.On("attention:cleared", _ => AttentionCleared?.Invoke());

            _socket.On("task:completed", response =>
            {
                var completed = ParseTaskCompleted(response.GetValue<JsonElement>(0));
                if (completed != null) TaskCompleted?.Invoke(completed);
            });

            // Not awaited, so the catch only sees exceptions thrown before this call returns.
            // Later connection failures arrive through OnError and OnDisconnected.
            _socket.ConnectAsync();
        }
        catch (Exception e)
        {
            StatusChanged?.Invoke(ConnectionStatus.Error, e.Message);
            Error?.Invoke(e.Message);
        }
    }

    public void Disconnect()
    {
        if (_socket == null) return;
        // Dispose errors are swallowed so that teardown always reaches the null assignment and the
        // state reset.
        try { _socket.Dispose(); } catch { }
        _socket = null;
        // A fresh empty state means the first patch after reconnecting is not merged into data
        // from the old server.
        lock (_lock) { _currentState = new CursorState(); }
    }

    public void SendMessage(string text, JsonElement? images = null, string? delivery = null, Action<bool, string?>? callback = null)
    {
        // Optional keys are left out of the payload entirely when absent or blank, rather than
        // sent as null.
        var data = new Dictionary<string, object?> { ["text"] = text };
        if (images.HasValue) data["images"] = images.Value;
        if (!string.IsNullOrWhiteSpace(delivery)) data["delivery"] = delivery;
        EmitCommand("command:send_message", data, callback);
    }

    public void QueueFollowUp(string text, JsonElement? images = null, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?> { ["text"] = text };
        if (images.HasValue) data["images"] = images.Value;
        EmitCommand("command:queue_follow_up", data, callback);
    }

    public void Approve(string? label = null, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?>();
        // A blank label is left out, so the payload is an empty object.
        if (!string.IsNullOrWhiteSpace(label)) data["label"] = label;
        EmitCommand("command:approve", data, callback);
    }

    public void Reject(string? label = null, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(label)) data["label"] = label;
        EmitCommand("command:reject", data, callback);
    }

    public void ApproveAll(Action<bool, string?>? callback = null) =>
        EmitCommand("command:approve_all", new Dictionary<string, object?>(), callback);

    public void SwitchTab(string tabTitle, Action<bool, string?>? callback = null) =>
        EmitCommand("command:switch_tab", new Dictionary<string, object?> { ["tabTitle"] = tabTitle }, callback);

    public void SwitchWindow(string windowId, Action<bool, string?>? callback = null) =>
        EmitCommand("command:switch_window", new Dictionary<string, object?> { ["windowId"] = windowId }, callback);

    public void NewChat(Action<bool, string?>? callback = null) =>
        EmitCommand("command:new_chat", new Dictionary<string, object?>(), callback);

    /// <summary>
    /// Parent is only included when non-blank; action and id are always sent, even if empty.
    /// </summary>
    public void ComposerAction(string action, string id, string? parent, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?> { ["action"] = action, ["id"] = id };
        if (!string.IsNullOrWhiteSpace(parent)) data["parent"] = parent;
        EmitCommand("command:composer_action", data, callback);
    }

    public void SidebarAction(string action, string? sectionName, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?> { ["action"] = action };
        if (!string.IsNullOrWhiteSpace(sectionName)) data["sectionName"] = sectionName;
        EmitCommand("command:sidebar_action", data, callback);
    }

    public void PinChat(string tabTitle, string? chatId = null, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?> { ["tabTitle"] = tabTitle };
        if (!string.IsNullOrWhiteSpace(chatId)) data["chatId"] = chatId;
        EmitCommand("command:pin_chat", data, callback);
    }

    public void UnpinChat(string tabTitle, string? chatId = null, Action<bool, string?>? callback = null)
    {
        var data = new Dictionary<string, object?> { ["tabTitle"] = tabTitle };
        if (!string.IsNullOrWhiteSpace(chatId)) data["chatId"] = chatId;
        EmitCommand("command:unpin_chat", data, callback);
    }

    /// <summary>
    /// Central send path for every command. When there is no connected socket, the callback fires
    /// right away with (false, "Not connected") and nothing is emitted.
    /// </summary>
    private void EmitCommand(string eventName, Dictionary<string, object?> data, Action<bool, string?>? callback)
    {
        if (_socket == null || !_socket.Connected)
        {
            callback?.Invoke(false, "Not connected");
            return;
        }
        _socket.EmitAsync(eventName, response =>
        {
            bool ok = false;
            string? error = null;
            try
            {
                var result = response.GetValue<JsonElement>(0);
                if (result.ValueKind == JsonValueKind.Object)
                {
                    // Success requires an object with a boolean "ok" equal to true. A missing ok
                    // gives false, and a non-boolean ok throws, is swallowed below and also leaves
                    // false.
                    ok = result.TryGetProperty("ok", out var okProp) && okProp.GetBoolean();
                    if (result.TryGetProperty("error", out var errProp))
                    {
                        var errStr = errProp.GetString();
                        // Blank error strings are treated as no error, so the callback can get
                        // (false, null) when the server rejects the command without explaining.
                        if (!string.IsNullOrWhiteSpace(errStr)) error = errStr;
                    }
                }
            }
            catch { }
            // Runs for any acknowledgement shape, including one that failed to parse, which
            // reports (false, null).
            callback?.Invoke(ok, error);
        }, data);
    }

    // ─── URL normalization ────────────────────────────────────────────────────

    private static string NormalizeUrl(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = "http://" + trimmed;
        }
        return trimmed;
    }

    // ─── Parsing ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Parse a state payload. If <paramref name="partial"/> is true, parsing
    /// starts from the current state, so fields absent from the payload keep
    /// their current values.
    /// </summary>
    private CursorState? ParseState(JsonElement json, bool partial = false)
    {
        // Any type mismatch, such as a non-boolean "connected" or a non-integer count, throws and
        // is caught at the end, so the whole payload is discarded rather than partly applied.
        try
        {
            // Snapshot current state for partial merges
            CursorState current;
            lock (_lock) { current = _currentState; }

            // For a patch, every field missing from the JSON keeps its cached value. For a full
            // snapshot, it keeps the CursorState default.
            var s = partial ? current : new CursorState();

            if (json.TryGetProperty("connected", out var conn)) s = s with { Connected = conn.GetBoolean() };
            if (json.TryGetProperty("agentStatus", out var agentSt)) s = s with { AgentStatus = agentSt.GetString() ?? s.AgentStatus };
            if (json.TryGetProperty("agentActivityText", out var activity))
            {
                var actText = activity.GetString();
                // Blank activity text is stored as null, so a patch sending "" clears it.
                s = s with { AgentActivityText = string.IsNullOrWhiteSpace(actText) ? null : actText };
            }
            if (json.TryGetProperty("runningActivity", out var runAct))
                s = s with { RunningActivity = runAct.ValueKind == JsonValueKind.Null ? null : ParseRunningActivity(runAct) };
            if (json.TryGetProperty("mode", out var mode))
            {
                var modeStr = mode.GetString();
                // Blank mode, model, workspace path, active tab and active window values are
                // ignored rather than clearing the field.
                if (!string.IsNullOrWhiteSpace(modeStr)) s = s with { Mode = modeStr };
            }
            if (json.TryGetProperty("model", out var model))
            {
                var modelStr = model.GetString();
                if (!string.IsNullOrWhiteSpace(modelStr)) s = s with { Model = modelStr };
            }
            if (json.TryGetProperty("messages", out var msgs)) s = s with { Messages = ParseMessages(msgs) };

            if (json.TryGetProperty("chatTabs", out var tabs)) s = s with { ChatTabs = ParseStringList(tabs) };
            if (json.TryGetProperty("chatSessions", out var sessions)) s = s with { ChatSessions = ParseSessions(sessions) };
            if (json.TryGetProperty("sidebarSections", out var sections)) s = s with { SidebarSections = ParseSidebarSections(sections) };
            // Same null-clears rule as runningActivity.
            if (json.TryGetProperty("followUpQueue", out var queue)) s = s with { FollowUpQueue = queue.ValueKind == JsonValueKind.Null ? null : ParseFollowUpQueue(queue) };
            if (json.TryGetProperty("workspacePath", out var wp))
            {
                var wpStr = wp.GetString();
                if (!string.IsNullOrWhiteSpace(wpStr)) s = s with { WorkspacePath = wpStr };
            }
            if (json.TryGetProperty("activeChatTab", out var act))
            {
                var actStr = act.GetString();
                if (!string.IsNullOrWhiteSpace(actStr)) s = s with { ActiveChatTab = actStr };
            }
            if (json.TryGetProperty("windows", out var wins)) s = s with { Windows = ParseWindows(wins) };
            if (json.TryGetProperty("activeWindowId", out var actw))
            {
                var actwStr = actw.GetString();
                if (!string.IsNullOrWhiteSpace(actwStr)) s = s with { ActiveWindowId = actwStr };
            }

            if (json.TryGetProperty("pendingApprovalCount", out var pending)) s = s with { PendingApprovalCount = pending.GetInt32() };
            if (json.TryGetProperty("workingCount", out var working)) s = s with { WorkingCount = working.GetInt32() };
            if (json.TryGetProperty("terminalCount", out var term)) s = s with { TerminalCount = term.GetInt32() };
            if (json.TryGetProperty("generation", out var gen)) s = s with { Generation = gen.GetInt64() };

            // Passes the built state through NormalizeStateSidebar, which returns it unchanged.
            return NormalizeStateSidebar(s);
        }
        catch { return null; }
    }

    // Merge a partial patch into the existing state. Lists are taken from the
    // patch only when non-empty; other fields fall back to current values when
    // absent from the patch. The patch starts from the current state, so a
    // null activity text, running activity or follow-up queue in it clears it.
    private static CursorState MergeState(CursorState current, CursorState patch)
    {
        // Because the patch already starts from the snapshot, most fields only differ where the
        // payload changed them. Counts, Connected, activity text and the follow-up queue are taken
        // straight from the patch.
        return current with
        {
            Connected = patch.Connected,
            AgentStatus = string.IsNullOrWhiteSpace(patch.AgentStatus) ? current.AgentStatus : patch.AgentStatus,
            AgentActivityText = patch.AgentActivityText,
            // Clear runningActivity when agentStatus transitions away from "running"
            RunningActivity = patch.RunningActivity != current.RunningActivity ? patch.RunningActivity : (patch.AgentStatus != "running" && !string.IsNullOrWhiteSpace(patch.AgentStatus) ? null : current.RunningActivity),
            Mode = patch.Mode ?? current.Mode,
            Model = patch.Model ?? current.Model,
            Messages = patch.Messages.Count > 0 || patch.Generation != current.Generation
                ? patch.Messages
                : current.Messages,
            ChatTabs = patch.ChatTabs.Count > 0 ? patch.ChatTabs : current.ChatTabs,
            ChatSessions = patch.ChatSessions.Count > 0 ? patch.ChatSessions : current.ChatSessions,
            SidebarSections = patch.SidebarSections.Count > 0 ? patch.SidebarSections : current.SidebarSections,
            FollowUpQueue = patch.FollowUpQueue,
            WorkspacePath = patch.WorkspacePath ?? current.WorkspacePath,
            ActiveChatTab = patch.ActiveChatTab ?? current.ActiveChatTab,
            Windows = patch.Windows.Count > 0 ? patch.Windows : current.Windows,
            ActiveWindowId = patch.ActiveWindowId ?? current.ActiveWindowId,
            PendingApprovalCount = patch.PendingApprovalCount,
            WorkingCount = patch.WorkingCount,
            TerminalCount = patch.TerminalCount,
            Generation = patch.Generation > 0 ? patch.Generation : current.Generation,
        };
    }

    private static CursorState NormalizeStateSidebar(CursorState state)
    {
        return state;
    }

    /// <summary>
    /// Each message's fallback id uses its position in the incoming array, for example "msg-3" for
    /// the fourth entry.
    /// </summary>
    private static List<ChatMessage> ParseMessages(JsonElement arr)
    {
        var messages = new List<ChatMessage>();
        int seq = 0;
        foreach (var m in arr.EnumerateArray())
        {
            bool hasApprovalProp = m.TryGetProperty("approvals", out var apprProp);
            // HasApproval is true only for a non-empty "approvals" array. A missing key, null or
            // an empty array all give false.
            bool hasApproval = hasApprovalProp && apprProp.ValueKind == JsonValueKind.Array && apprProp.GetArrayLength() > 0;

            messages.Add(new ChatMessage
            {
                Id = m.TryGetProperty("id", out var id) ? id.GetString() ?? $"msg-{seq}" : $"msg-{seq}",
                Type = m.TryGetProperty("type", out var type) ? type.GetString() ?? "unknown" : "unknown",
                Text = m.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "",
                ToolName = m.TryGetProperty("toolName", out var tn) ? tn.GetString() : null,
                Command = m.TryGetProperty("command", out var cmd) ? cmd.GetString() : null,
                HasApproval = hasApproval,
                MessageIndex = m.TryGetProperty("messageIndex", out var idxProp) ? idxProp.GetInt32() : null,
            });
            // Example of the sort below: indexes [2, none, 0] come out as 0, 2, then the message
            // without an index, since a missing index sorts as int.MaxValue. Equal indexes are
            // ordered by Id.
            seq++;
        }

        // Sort by message index when available, then by id.
        return messages
            .OrderBy(m => m.MessageIndex ?? int.MaxValue)
            .ThenBy(m => m.Id)
            .ToList();
    }

    /// <summary>
    /// When "workspaceName" is missing, the title is used instead. A present but null workspaceName
    /// gives "" rather than the title.
    /// </summary>
    private static List<CursorWindow> ParseWindows(JsonElement arr) =>
        arr.EnumerateArray().Select((obj, i) => new CursorWindow
        {
            Id = obj.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            Title = obj.TryGetProperty("title", out var title) ? title.GetString() ?? "" : "",
            WorkspaceName = obj.TryGetProperty("workspaceName", out var ws) ? ws.GetString() ?? "" : obj.TryGetProperty("title", out var t2) ? t2.GetString() ?? "" : "",
            Url = obj.TryGetProperty("url", out var url) ? url.GetString() ?? "" : "",
        }).ToList();

    /// <summary>
    /// Fallback ids and titles are zero-based by position, for example "session-0" and "Chat 0". A
    /// non-boolean isActive throws and drops the whole state payload.
    /// </summary>
    private static List<ChatSession> ParseSessions(JsonElement arr) =>
        arr.EnumerateArray().Select((obj, i) => new ChatSession
        {
            Id = obj.TryGetProperty("id", out var id) ? id.GetString() ?? $"session-{i}" : $"session-{i}",
            Title = obj.TryGetProperty("title", out var title) ? title.GetString() ?? $"Chat {i}" : $"Chat {i}",
            IsActive = obj.TryGetProperty("isActive", out var active) && active.GetBoolean(),
            Preview = obj.TryGetProperty("preview", out var prev) ? prev.GetString() : null,
        }).ToList();

    /// <summary>
    /// Sections are expanded unless "expanded" is present and false, and type defaults to
    /// "workspace". Nested chats reuse ParseSessions, so their fallback numbering restarts at 0 in
    /// each section.
    /// </summary>
    private static List<SidebarSection> ParseSidebarSections(JsonElement arr) =>
        arr.EnumerateArray().Select((obj, i) => new SidebarSection
        {
            Id = obj.TryGetProperty("id", out var id) ? id.GetString() ?? $"section-{i}" : $"section-{i}",
            Name = obj.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
            Type = obj.TryGetProperty("type", out var type) ? type.GetString() ?? "workspace" : "workspace",
            Expanded = !obj.TryGetProperty("expanded", out var expanded) || expanded.GetBoolean(),
            Chats = obj.TryGetProperty("chats", out var chats) ? ParseSessions(chats) : new List<ChatSession>(),
        }).ToList();

    /// <summary>
    /// Null and blank entries are dropped, so the list can be shorter than the JSON array. A
    /// non-string entry throws.
    /// </summary>
    private static List<string> ParseStringList(JsonElement arr) =>
        arr.EnumerateArray().Select(e => e.GetString()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList();

    private static FollowUpQueue ParseFollowUpQueue(JsonElement obj)
    {
        // An item's index falls back to its position in the array, and its id to "q-{position}".
        var items = obj.TryGetProperty("items", out var itemsProp)
            ? itemsProp.EnumerateArray().Select((item, i) => new FollowUpQueueItem
            {
                Id = item.TryGetProperty("id", out var id) ? id.GetString() ?? $"q-{i}" : $"q-{i}",
                Index = item.TryGetProperty("index", out var idx) ? idx.GetInt32() : i,
                Text = item.TryGetProperty("text", out var text) ? text.GetString() ?? "" : "",
            }).ToList()
            : new List<FollowUpQueueItem>();
        var opts = obj.TryGetProperty("options", out var optsProp)
            ? optsProp.EnumerateArray().Select((opt, i) => new FollowUpQueueOption
            {
                Id = opt.TryGetProperty("id", out var id) ? id.GetString() ?? $"opt-{i}" : $"opt-{i}",
                Label = opt.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "",
            }).ToList()
            : new List<FollowUpQueueOption>();
        // Count falls back to the number of parsed items when the server omits it.
        return new FollowUpQueue
        {
            Count = obj.TryGetProperty("count", out var c) ? c.GetInt32() : items.Count,
            Items = items,
            HeaderAction = obj.TryGetProperty("headerAction", out var ha) ? ha.GetString() : null,
            Hint = obj.TryGetProperty("hint", out var hint) ? hint.GetString() : null,
            Options = opts,
        };
    }

    /// <summary>
    /// Without a "tools" array the tool list is empty. Each tool defaults to type "tool" and an
    /// empty label.
    /// </summary>
    private static RunningActivity ParseRunningActivity(JsonElement obj)
    {
        var tools = obj.TryGetProperty("tools", out var toolsProp)
            ? toolsProp.EnumerateArray().Select((item, i) => new RunningTool
            {
                Id = item.TryGetProperty("id", out var id) ? id.GetString() ?? $"tool-{i}" : $"tool-{i}",
                Type = item.TryGetProperty("type", out var typ) ? typ.GetString() ?? "tool" : "tool",
                Label = item.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "" : "",
                Detail = item.TryGetProperty("detail", out var det) ? det.GetString() : null,
                Command = item.TryGetProperty("command", out var cmd) ? cmd.GetString() : null,
            }).ToList()
            : new List<RunningTool>();
        return new RunningActivity
        {
            Label = obj.TryGetProperty("label", out var lbl) ? lbl.GetString() ?? "Agent is working..." : "Agent is working...",
            Detail = obj.TryGetProperty("detail", out var det) ? det.GetString() : null,
            Type = obj.TryGetProperty("type", out var typ) ? typ.GetString() : null,
            Tools = tools,
        };
    }

    /// <summary>
    /// Always returns an event, with missing fields set to defaults: reason "approval" and a count
    /// of 0. Unlike ParseState, a parse exception is not caught here.
    /// </summary>
    private static AttentionEvent? ParseAttention(JsonElement json) => new AttentionEvent
    {
        Reason = json.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "approval" : "approval",
        PendingApprovalCount = json.TryGetProperty("pendingApprovalCount", out var count) ? count.GetInt32() : 0,
        AgentActivityText = json.TryGetProperty("agentActivityText", out var activity) ? activity.GetString() : null,
        WorkspaceName = json.TryGetProperty("workspaceName", out var ws) ? ws.GetString() : null,
    };

    /// <summary>
    /// Always returns an event; both fields are null when absent.
    /// </summary>
    private static TaskCompletedEvent? ParseTaskCompleted(JsonElement json) => new TaskCompletedEvent
    {
        WorkspaceName = json.TryGetProperty("workspaceName", out var ws) ? ws.GetString() : null,
        ChatTitle = json.TryGetProperty("chatTitle", out var chat) ? chat.GetString() : null,
    };

    /// <summary>
    /// Disposing only disconnects, so the instance can still be reconnected with Connect
    /// afterwards.
    /// </summary>
    public void Dispose() => Disconnect();
}
