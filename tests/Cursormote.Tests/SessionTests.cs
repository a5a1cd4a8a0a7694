/*
 * Talks to the relay through the BridgeConnectionManager singleton without any UI. It covers the
 * PairingClient code exchange, then a connected session in which commands are sent with
 * HandleBridgeCommand and the state, attention and task events that follow are polled. The order
 * of steps matters, because sending a message creates the pending approval that Approve later
 * settles. Each test disconnects in finally so the next one starts from a closed bridge.
 */
using System.Collections.Concurrent;
using Cursormote.Bridge;
using Cursormote.Models;
using Cursormote.Pairing;
using Xunit;

namespace Cursormote.Tests;

[Collection("serial")]
public sealed class SessionTests(RelayFixture relay)
{
    private static readonly BridgeConnectionManager Bridge = BridgeConnectionManager.Instance;

    [Fact]
    public async Task CodeExchangeGivesTheRelayTokenAndRefusesAWrongCode()
    {
        // Resolving the pair link yields the relay's token, and the server URL equals the host as
        // given.
        var ok = await PairingClient.ResolveAsync(PairingParser.Parse($"curzordroid://pair?host={relay.Host}&code={RelayFixture.Code}")!);
        Assert.True(ok.Ok);
        Assert.Equal(relay.Host, ok.ServerUrl);
        Assert.Equal(RelayFixture.Token, ok.Token);

        // The code exchange takes a full http URL with a trailing slash.
        var wrong = await PairingClient.ExchangeCodeAsync("http://" + relay.Host + "/", "000000");
        Assert.False(wrong.Ok);
        Assert.Equal("Invalid pairing code", wrong.Error);
    }

    [Fact]
    public void SessionReceivesStateRelaysCommandsAndRaisesAttentionAndTaskEvents()
    {
        try
        {
            Bridge.Connect(relay.Host, RelayFixture.Token);
            // The relay's full state holds two windows, with win-1 active.
            RelayFixture.WaitFor(() => Bridge.IsConnected && Bridge.CursorState.Windows.Count == 2, "connection and state:full");
            Assert.Equal("win-1", Bridge.CursorState.ActiveWindowId);

            // Switching tab keeps both windows and loads that chat's messages.
            Assert.Equal((true, null), Command("command:switch_tab", "{\"tabTitle\":\"Write release notes\"}"));
            RelayFixture.WaitFor(() => Bridge.CursorState.ActiveChatTab == "Write release notes", "the switched tab");
            Assert.Equal(2, Bridge.CursorState.Windows.Count);
            Assert.Contains(Bridge.CursorState.Messages, m => m.Text.StartsWith("Here is a draft"));

            Assert.Equal((true, null), Command("chat:pin", "{\"tabTitle\":\"Write release notes\"}"));
            RelayFixture.WaitFor(() => Bridge.CursorState.SidebarSections.Any(s => s.Name == "Pinned" && s.Chats.Count == 1), "the pinned chat");
            // Once chat:pin has pinned the chat, command:pin_chat for the same chat is
            // acknowledged with ok false and this error.
            Assert.Equal((false, "Chat is not in Workspace"), Command("command:pin_chat", "{\"tabTitle\":\"Write release notes\"}"));

            // Sending a message makes the relay ask for one approval in the webshop workspace,
            // which the bridge raises as AttentionRequired.
            Assert.Equal((true, null), Command("command:send_message", "{\"text\":\"run the tests\"}"));
            RelayFixture.WaitFor(() => Bridge.AttentionRequired is not null, "attention:required");
            Assert.Equal(1, Bridge.AttentionRequired!.PendingApprovalCount);
            Assert.Equal("webshop", Bridge.AttentionRequired.WorkspaceName);
            Assert.Equal((true, null), Command("command:queue_follow_up", "{\"text\":\"then lint\"}"));
            RelayFixture.WaitFor(() => Bridge.CursorState.FollowUpQueue?.Count == 1, "the queued follow-up");

            var approved = new ManualResetEventSlim();
            // Approve calls back with ok true. After that, the task completes, AttentionRequired
            // is cleared, and the queued follow-up is removed by a null value in state:patch.
            Bridge.Approve((ok, _) => { if (ok) approved.Set(); });
            Assert.True(approved.Wait(TimeSpan.FromSeconds(10)));
            RelayFixture.WaitFor(() => Bridge.TaskCompleted is not null && Bridge.AttentionRequired is null, "task:completed");
            Assert.Equal("Write release notes", Bridge.TaskCompleted!.ChatTitle);
            RelayFixture.WaitFor(() => Bridge.CursorState.PendingApprovalCount == 0 && Bridge.CursorState.AgentStatus == "idle", "the finished state");
            RelayFixture.WaitFor(() => Bridge.CursorState.FollowUpQueue is null, "the follow-up queue cleared by a null in state:patch");

            // With nothing pending, approve_all fails. An unknown event fails by name even when
            // its data is not JSON.
            Assert.Equal((false, "Nothing to approve"), Command("command:approve_all", "{}"));
            Assert.Equal((false, "Command not supported via native bridge: command:dance"), Command("command:dance", "not json"));
        }
        finally
        {
            Bridge.Disconnect();
        }

        // Disconnect sets the status to Disconnected and empties the windows list.
        Assert.Equal(ConnectionStatus.Disconnected, Bridge.ConnectionStatus);
        Assert.Empty(Bridge.CursorState.Windows);
    }

    [Fact]
    public void WrongTokenIsRefused()
    {
        try
        {
            Bridge.Connect(relay.Host, "wrong-token");
            RelayFixture.WaitFor(() => Bridge.ErrorMessage is not null, "the refusal");
            Assert.Contains("Unauthorized", Bridge.ErrorMessage);
            Assert.False(Bridge.IsConnected);
        }
        finally
        {
            Bridge.Disconnect();
        }
    }

    /// <summary>
    /// HandleBridgeCommand answers through a callback, possibly on another thread. The blocking
    /// collection hands the first result to the test, or the test fails after 10 seconds.
    /// </summary>
    private static (bool, string?) Command(string eventName, string dataJson)
    {
        var results = new BlockingCollection<(bool, string?)>();
        Bridge.HandleBridgeCommand(eventName, dataJson, (ok, error) => results.Add((ok, error)));
        Assert.True(results.TryTake(out var result, TimeSpan.FromSeconds(10)), "no ack for " + eventName);
        return result;
    }
}
