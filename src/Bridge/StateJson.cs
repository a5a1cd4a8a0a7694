/*
 * Turns a CursorState into strings. Fingerprint joins most state fields into one pipe-separated
 * string, so two states can be compared by string equality. ForWebView and Full both build JSON
 * through SerializeState and a set of small writer helpers. They differ only in whether every
 * message or just the last 24 are written. Optional text fields are left out when null or
 * whitespace, while arrays and counts are always present.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Cursormote.Models;

namespace Cursormote.Bridge;

public static class StateJson
{
    public static string Fingerprint(CursorState state)
    {
        // Each message contributes its index, id, type, text length and string hash instead of the
        // full text. For example, index 3, id "a", type "user" and text "hi" give "3:a:user:2:"
        // followed by the hash. .NET randomizes string hashes per process, so fingerprints can
        // only be compared within one run.
        var messages = string.Join("|", state.Messages.Select(m => $"{m.MessageIndex}:{m.Id}:{m.Type}:{m.Text.Length}:{m.Text.GetHashCode()}"));
        // Session and sidebar previews count only their first 80 characters, and follow-up items
        // only their id and text length. Changes beyond those do not alter the result.
        var parts = new[]
        {
            state.Connected.ToString(),
            state.ActiveChatTab ?? "",
            state.ActiveWindowId ?? "",
            state.PendingApprovalCount.ToString(),
            state.WorkingCount.ToString(),
            state.TerminalCount.ToString(),
            state.AgentStatus,
            state.AgentActivityText ?? "",
            state.RunningActivity?.Label ?? "",
            state.RunningActivity?.Detail ?? "",
            state.RunningActivity?.Tools != null && state.RunningActivity.Tools.Count > 0
                ? string.Join(",", state.RunningActivity.Tools.Select(t => $"{t.Id}:{t.Type}:{t.Label}"))
                : "",
            state.Mode ?? "",
            state.Model ?? "",
            state.Generation.ToString(),
            messages,
            string.Join(",", state.ChatTabs),
            string.Join(",", state.ChatSessions.Select(s => $"{s.Id}:{s.Title}:{s.IsActive}:{string.Concat((s.Preview ?? "").Take(80))}")),
            string.Join(",", state.Windows.Select(w => w.Id + ":" + w.WorkspaceName)),
            string.Join("|", state.SidebarSections.Select(sec => $"{sec.Id}:{sec.Name}:{sec.Type}:{sec.Expanded}:{string.Join(",", sec.Chats.Select(c => $"{c.Id}:{c.Title}:{c.IsActive}:{string.Concat((c.Preview ?? "").Take(80))}"))}")),
            state.WorkspacePath ?? "",
            (state.FollowUpQueue?.Count ?? 0).ToString(),
            state.FollowUpQueue?.Items != null && state.FollowUpQueue.Items.Count > 0
                ? string.Join(",", state.FollowUpQueue.Items.Select(i => $"{i.Id}:{i.Text.Length}"))
                : "",
        };
        // The order of parts is fixed, so the same state always produces the same string within a
        // run.
        return string.Join('|', parts);
    }

    /// <summary>Compact JSON for WebView (shorter previews, last N messages only).</summary>
    public static string ForWebView(CursorState state) => SerializeState(state, includeAllMessages: false);

    /// <summary>
    /// Writes every message, unlike ForWebView.
    /// </summary>
    public static string Full(CursorState state) => SerializeState(state, includeAllMessages: true);

    private static string SerializeState(CursorState state, bool includeAllMessages)
    {
        // TakeLast keeps the newest messages in their original order. With 30 messages, those at
        // positions 6 through 29 are written, and with fewer than 24 all of them are.
        var messages = includeAllMessages
            ? state.Messages
            : state.Messages.TakeLast(24).ToList();

        using var ms = new MemoryStream();
        using var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false });
        w.WriteStartObject();
        w.WriteBoolean("connected", state.Connected);
        w.WriteString("agentStatus", state.AgentStatus);
        if (!string.IsNullOrWhiteSpace(state.AgentActivityText))
            w.WriteString("agentActivityText", state.AgentActivityText);
        // The runningActivity and followUpQueue objects appear only when the state has them.
        if (state.RunningActivity is { } ra)
            WriteRunningActivity(w, ra);
        if (!string.IsNullOrWhiteSpace(state.Mode)) w.WriteString("mode", state.Mode);
        if (!string.IsNullOrWhiteSpace(state.Model)) w.WriteString("model", state.Model);
        w.WritePropertyName("messages");
        w.WriteStartArray();
        foreach (var m in messages)
            WriteMessage(w, m);
        w.WriteEndArray();
        w.WritePropertyName("chatTabs");
        w.WriteStartArray();
        foreach (var tab in state.ChatTabs)
            w.WriteStringValue(tab);
        w.WriteEndArray();
        w.WritePropertyName("chatSessions");
        w.WriteStartArray();
        foreach (var s in state.ChatSessions)
            WriteSession(w, s);
        w.WriteEndArray();
        if (!string.IsNullOrWhiteSpace(state.ActiveChatTab)) w.WriteString("activeChatTab", state.ActiveChatTab);
        w.WritePropertyName("windows");
        w.WriteStartArray();
        foreach (var win in state.Windows)
            WriteWindow(w, win);
        w.WriteEndArray();
        if (!string.IsNullOrWhiteSpace(state.ActiveWindowId)) w.WriteString("activeWindowId", state.ActiveWindowId);
        w.WriteNumber("pendingApprovalCount", state.PendingApprovalCount);
        w.WriteNumber("workingCount", state.WorkingCount);
        w.WriteNumber("terminalCount", state.TerminalCount);
        w.WriteNumber("generation", state.Generation);
        w.WritePropertyName("sidebarSections");
        w.WriteStartArray();
        foreach (var section in state.SidebarSections)
            WriteSection(w, section);
        w.WriteEndArray();
        if (!string.IsNullOrWhiteSpace(state.WorkspacePath)) w.WriteString("workspacePath", state.WorkspacePath);
        if (state.FollowUpQueue is { } fq)
            WriteFollowUpQueue(w, fq);
        w.WriteEndObject();
        // The writer buffers output, so it must be flushed before ms.ToArray. Otherwise the
        // returned string could be truncated.
        w.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Label and the tools array are always written, even when the array is empty. Detail, type and
    /// each tool's detail and command are optional.
    /// </summary>
    private static void WriteRunningActivity(Utf8JsonWriter w, RunningActivity a)
    {
        w.WritePropertyName("runningActivity");
        w.WriteStartObject();
        w.WriteString("label", a.Label);
        if (!string.IsNullOrWhiteSpace(a.Detail)) w.WriteString("detail", a.Detail);
        if (!string.IsNullOrWhiteSpace(a.Type)) w.WriteString("type", a.Type);
        w.WritePropertyName("tools");
        w.WriteStartArray();
        foreach (var t in a.Tools)
        {
            w.WriteStartObject();
            w.WriteString("id", t.Id);
            w.WriteString("type", t.Type);
            w.WriteString("label", t.Label);
            if (!string.IsNullOrWhiteSpace(t.Detail)) w.WriteString("detail", t.Detail);
            if (!string.IsNullOrWhiteSpace(t.Command)) w.WriteString("command", t.Command);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }

    private static void WriteFollowUpQueue(Utf8JsonWriter w, FollowUpQueue q)
    {
        w.WritePropertyName("followUpQueue");
        w.WriteStartObject();
        // The count comes from q.Count and is written independently of how many items follow.
        w.WriteNumber("count", q.Count);
        if (!string.IsNullOrWhiteSpace(q.HeaderAction)) w.WriteString("headerAction", q.HeaderAction);
        if (!string.IsNullOrWhiteSpace(q.Hint)) w.WriteString("hint", q.Hint);
        w.WritePropertyName("items");
        w.WriteStartArray();
        foreach (var item in q.Items)
        {
            w.WriteStartObject();
            w.WriteString("id", item.Id);
            w.WriteNumber("index", item.Index);
            w.WriteString("text", item.Text);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WritePropertyName("options");
        w.WriteStartArray();
        foreach (var opt in q.Options)
        {
            w.WriteStartObject();
            w.WriteString("id", opt.Id);
            w.WriteString("label", opt.Label);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }
    /// <summary>
    /// Sidebar chats reuse WriteSession, so they have the same shape as the top-level chatSessions
    /// entries.
    /// </summary>
    private static void WriteSection(Utf8JsonWriter w, SidebarSection s)
    {
        w.WriteStartObject();
        w.WriteString("id", s.Id);
        w.WriteString("name", s.Name);
        w.WriteString("type", s.Type);
        w.WriteBoolean("expanded", s.Expanded);
        w.WritePropertyName("chats");
        w.WriteStartArray();
        foreach (var c in s.Chats)
            WriteSession(w, c);
        w.WriteEndArray();
        w.WriteEndObject();
    }

    private static void WriteMessage(Utf8JsonWriter w, ChatMessage m)
    {
        w.WriteStartObject();
        w.WriteString("id", m.Id);
        w.WriteString("type", m.Type);
        w.WriteString("text", m.Text);
        if (!string.IsNullOrWhiteSpace(m.ToolName)) w.WriteString("toolName", m.ToolName);
        if (!string.IsNullOrWhiteSpace(m.Command)) w.WriteString("command", m.Command);
        // MessageIndex is written only when it has a value. hasApproval appears only when true, so
        // an absent key means false.
        if (m.MessageIndex.HasValue) w.WriteNumber("messageIndex", m.MessageIndex.Value);
        if (m.HasApproval) w.WriteBoolean("hasApproval", true);
        w.WriteEndObject();
    }

    private static void WriteSession(Utf8JsonWriter w, ChatSession s)
    {
        w.WriteStartObject();
        w.WriteString("id", s.Id);
        w.WriteString("title", s.Title);
        w.WriteBoolean("isActive", s.IsActive);
        // Unlike Fingerprint, the JSON carries the whole preview, not just 80 characters.
        if (!string.IsNullOrWhiteSpace(s.Preview)) w.WriteString("preview", s.Preview);
        w.WriteEndObject();
    }

    private static void WriteWindow(Utf8JsonWriter w, CursorWindow win)
    {
        w.WriteStartObject();
        // All four window fields are written unconditionally.
        w.WriteString("id", win.Id);
        w.WriteString("title", win.Title);
        w.WriteString("workspaceName", win.WorkspaceName);
        w.WriteString("url", win.Url);
        w.WriteEndObject();
    }
}
