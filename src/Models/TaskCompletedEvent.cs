/*
 * Init-only data for a completed task, where the workspace name and chat title may each stay null.
 */
namespace Cursormote.Models;

public sealed class TaskCompletedEvent
{
    public string? WorkspaceName { get; init; }
    public string? ChatTitle { get; init; }
}
