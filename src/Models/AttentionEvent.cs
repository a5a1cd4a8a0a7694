/*
 * Init-only data describing a call for attention; Reason is "approval" unless an object
 * initializer sets another value.
 */
namespace Cursormote.Models;

public sealed class AttentionEvent
{
    public string Reason { get; init; } = "approval";
    public int PendingApprovalCount { get; init; }
    public string? AgentActivityText { get; init; }
    public string? WorkspaceName { get; init; }
}
