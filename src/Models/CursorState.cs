/*
 * Plain init-only data types that together describe one snapshot of a remote editor session:
 * windows, chat messages, chat sessions grouped into sidebar sections, a follow-up queue and the
 * currently running activity with its tools. CursorState collects them all, and its defaults
 * (Connected false, AgentStatus "disconnected", empty lists) describe a session with nothing
 * attached. No type here holds logic, so any consistency between fields is left to whoever builds
 * the objects.
 */
namespace Cursormote.Models;

public sealed class CursorWindow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string WorkspaceName { get; init; } = "";
    public string Url { get; init; } = "";
}

public sealed class ChatMessage
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Messages built without an explicit type read as "unknown" rather than empty.
    /// </summary>
    public string Type { get; init; } = "unknown";
    public string Text { get; init; } = "";
    public string? ToolName { get; init; }
    public string? Command { get; init; }
    public bool HasApproval { get; init; }
    /// <summary>
    /// Stays null when the source gives no position, so zero is a real index and not a missing
    /// value.
    /// </summary>
    public int? MessageIndex { get; init; }
}

public sealed class ChatSession
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public bool IsActive { get; init; }
    public string? Preview { get; init; }
}

public sealed class SidebarSection
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Type { get; init; } = "workspace";
    /// <summary>
    /// Sections start expanded unless the builder says otherwise.
    /// </summary>
    public bool Expanded { get; init; } = true;
    public List<ChatSession> Chats { get; init; } = [];
}

public sealed class FollowUpQueueItem
{
    public string Id { get; init; } = "";
    public int Index { get; init; }
    public string Text { get; init; } = "";
}

public sealed class FollowUpQueueOption
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
}

public sealed class FollowUpQueue
{
    /// <summary>
    /// Count is set on its own and is not derived from Items, so the two can differ.
    /// </summary>
    public int Count { get; init; }
    public List<FollowUpQueueItem> Items { get; init; } = [];
    public string? HeaderAction { get; init; }
    public string? Hint { get; init; }
    public List<FollowUpQueueOption> Options { get; init; } = [];
}

public sealed class RunningTool
{
    public string Id { get; init; } = "";
    public string Type { get; init; } = "tool";
    public string Label { get; init; } = "";
    public string? Detail { get; init; }
    public string? Command { get; init; }
}

public sealed class RunningActivity
{
    /// <summary>
    /// Used as the label whenever an activity is created without one.
    /// </summary>
    public string Label { get; init; } = "Agent is working...";
    public string? Detail { get; init; }
    public string? Type { get; init; }
    public List<RunningTool> Tools { get; init; } = [];
}

/// <summary>
/// As a record, CursorState compares by member values, but its lists compare by reference, so two
/// snapshots with equal list contents in separate list instances are unequal. A copy made with a
/// `with` expression shares the same list objects as the original.
/// </summary>
public sealed record CursorState
{
    public bool Connected { get; init; }
    /// <summary>
    /// Nullable, yet set to "disconnected" by default so a fresh state matches Connected being
    /// false.
    /// </summary>
    public string? AgentStatus { get; init; } = "disconnected";
    public string? AgentActivityText { get; init; }
    public RunningActivity? RunningActivity { get; init; }
    public string? Mode { get; init; }
    public string? Model { get; init; }
    public List<ChatMessage> Messages { get; init; } = [];
    public List<string> ChatTabs { get; init; } = [];
    public List<ChatSession> ChatSessions { get; init; } = [];
    public List<SidebarSection> SidebarSections { get; init; } = [];
    public FollowUpQueue? FollowUpQueue { get; init; }
    public string? WorkspacePath { get; init; }
    public string? ActiveChatTab { get; init; }
    public List<CursorWindow> Windows { get; init; } = [];
    public string? ActiveWindowId { get; init; }
    public int PendingApprovalCount { get; init; }
    public int WorkingCount { get; init; }
    public int TerminalCount { get; init; }
    public long Generation { get; init; }
}
