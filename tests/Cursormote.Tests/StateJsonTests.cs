/*
 * Checks StateJson's three outputs for a CursorState built by State: the web view JSON, the full
 * JSON and the fingerprint. State(n) makes n user messages, m0 to m(n-1), with lastText on the
 * last one, plus one pinned sidebar section and generation 7.
 */
using System.Text.Json;
using Cursormote.Bridge;
using Cursormote.Models;
using Xunit;

namespace Cursormote.Tests;

public sealed class StateJsonTests
{
    private static CursorState State(int messages, string lastText = "last") => new()
    {
        Connected = true,
        AgentStatus = "idle",
        Messages = Enumerable.Range(0, messages)
            .Select(i => new ChatMessage { Id = $"m{i}", Type = "user", Text = i == messages - 1 ? lastText : $"text {i}", MessageIndex = i })
            .ToList(),
        SidebarSections = [new SidebarSection { Id = "s", Name = "Pinned", Chats = [new ChatSession { Id = "c", Title = "Chat" }] }],
        Generation = 7,
    };

    [Fact]
    public void WebViewJsonKeepsTheLast24MessagesAndLeavesOutBlankFields()
    {
        // With 30 messages, the web view JSON keeps the last 24 (m6 to m29) and leaves out unset
        // fields such as mode and hasApproval. Full keeps all 30.
        using var web = JsonDocument.Parse(StateJson.ForWebView(State(30)));
        var messages = web.RootElement.GetProperty("messages");
        Assert.Equal(24, messages.GetArrayLength());
        Assert.Equal("m6", messages[0].GetProperty("id").GetString());
        Assert.Equal(7, web.RootElement.GetProperty("generation").GetInt64());
        Assert.Equal("Chat", web.RootElement.GetProperty("sidebarSections")[0].GetProperty("chats")[0].GetProperty("title").GetString());
        Assert.False(web.RootElement.TryGetProperty("mode", out _));
        Assert.False(messages[0].TryGetProperty("hasApproval", out _));

        using var full = JsonDocument.Parse(StateJson.Full(State(30)));
        Assert.Equal(30, full.RootElement.GetProperty("messages").GetArrayLength());
    }

    [Fact]
    public void FingerprintChangesOnlyWithTheState()
    {
        // Equal states give equal fingerprints. A changed message text, a changed approval count
        // or a collapsed section each changes the fingerprint.
        Assert.Equal(StateJson.Fingerprint(State(3)), StateJson.Fingerprint(State(3)));
        Assert.NotEqual(StateJson.Fingerprint(State(3)), StateJson.Fingerprint(State(3, "edited")));
        Assert.NotEqual(StateJson.Fingerprint(State(3)), StateJson.Fingerprint(State(3) with { PendingApprovalCount = 1 }));
        var collapsed = State(3) with { SidebarSections = [new SidebarSection { Id = "s", Name = "Pinned", Expanded = false }] };
        Assert.NotEqual(StateJson.Fingerprint(State(3)), StateJson.Fingerprint(collapsed));
    }
}
