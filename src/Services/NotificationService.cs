/*
 * Shows Windows toasts for pending approvals and finished tasks, and turns toast button clicks
 * back into ToastAction events. Each show method builds a key from its inputs and skips the toast
 * if the key matches the last one shown. Approval toasts share a fixed tag and group so they can
 * be removed from history later.
 */
using System;
using Microsoft.Toolkit.Uwp.Notifications;
using Cursormote.Models;

namespace Cursormote.Services;

public sealed class NotificationService
{
    private const string AppId = "Drarivex.Cursormote";
    private string? _lastAlertKey;
    private string? _lastCompletionKey;

    public event Action<string, string?>? ToastAction;

    public NotificationService()
    {
        // This handler is registered on the process-wide activation event. Arguments without an
        // action are ignored, and a blank chatTitle is passed on as null.
        ToastNotificationManagerCompat.OnActivated += toastArgs =>
        {
            var args = ToastArguments.Parse(toastArgs.Argument);
            if (!args.TryGetValue("action", out var action))
                return;
            args.TryGetValue("chatTitle", out var chatTitle);
            ToastAction?.Invoke(action, string.IsNullOrWhiteSpace(chatTitle) ? null : chatTitle);
        };
    }

    public void ShowApprovalNotification(AttentionEvent ev, string chatTitle)
    {
        var workspace = ev.WorkspaceName ?? "Cursor";
        // For example, a count of 3 gives '3 actions waiting in X'. A count of 1 with activity
        // text shows that text.
        var body = ev.PendingApprovalCount > 1
            ? $"{ev.PendingApprovalCount} actions waiting in {workspace}"
            : !string.IsNullOrWhiteSpace(ev.AgentActivityText)
                ? ev.AgentActivityText
                : $"Cursor needs your approval in {workspace}";

        // A key like '2:Running tests:proj' leaves out chatTitle, so the same state in another
        // chat is not toasted again.
        var key = $"{ev.PendingApprovalCount}:{ev.AgentActivityText}:{ev.WorkspaceName}";
        if (key == _lastAlertKey)
            return;
        _lastAlertKey = key;

        new ToastContentBuilder()
            .AddText($"Action required — {workspace}")
            .AddText(body)
            .AddButton(new ToastButton()
                .SetContent("Approve")
                .AddArgument("action", "approve"))
            .AddButton(new ToastButton()
                .SetContent("Reject")
                .AddArgument("action", "reject"))
            .AddButton(new ToastButton()
                .SetContent("View")
                .AddArgument("action", "view")
                .AddArgument("chatTitle", chatTitle ?? ""))
            .Show(toast =>
            {
                // This tag and group let CancelApprovalNotification find the toast through
                // History.Remove.
                toast.Tag = "approval";
                toast.Group = AppId;
            });
    }

    public void CancelApprovalNotification()
    {
        // Clearing the key lets an identical approval toast show again after it is cancelled.
        _lastAlertKey = null;
        ToastNotificationManagerCompat.History.Remove("approval", AppId);
    }

    public void ShowTaskCompletedNotification(string? workspaceName, string chatTitle)
    {
        var workspace = string.IsNullOrWhiteSpace(workspaceName) ? "Cursor" : workspaceName;
        // The key uses the workspace after the 'Cursor' fallback. Nothing in this class resets
        // _lastCompletionKey, so each workspace/title pair toasts once per instance.
        var key = $"{workspace}:{chatTitle}";
        if (key == _lastCompletionKey)
            return;
        _lastCompletionKey = key;

        var body = !string.IsNullOrWhiteSpace(chatTitle)
            ? $"Finished: {chatTitle}"
            : "The agent finished working";

        new ToastContentBuilder()
            .AddText($"Task completed — {workspace}")
            .AddText(body)
            .Show(toast =>
            {
                toast.Tag = "task";
                toast.Group = AppId;
            });
    }
}
