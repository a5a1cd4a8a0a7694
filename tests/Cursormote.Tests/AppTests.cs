/*
 * Drives the whole program end to end. Each test starts MainForm through RunningApp against the
 * relay that RelayFixture runs, posts page messages as JSON lines, and waits for the JavaScript
 * calls the program writes to its output. The tests share the BridgeConnectionManager singleton
 * and the saved settings file, so the class joins the "serial" collection, and each RunningApp
 * restores the settings when it is disposed. Commands from the page use the emitCommand action
 * with the event's data as an escaped JSON string, and their acknowledgements come back as
 * CurzordroidCommandResult calls.
 */
using Cursormote.Bridge;
using Cursormote.Settings;
using Cursormote.UI;
using Xunit;

namespace Cursormote.Tests;

/// <summary>
/// The "serial" collection gives one RelayFixture instance to every test in it and runs those tests
/// one after another, which the shared Bridge singleton and the console redirection rely on.
/// </summary>
[Collection("serial")]
public sealed class AppTests(RelayFixture relay)
{
    private const string NativeState = "window.CurzordroidNativeState?.(";
    private const string SocketConnected = "window.CurzordroidNativeSocketStatus?.('CONNECTED');";
    private static readonly BridgeConnectionManager Bridge = BridgeConnectionManager.Instance;

    /// <summary>
    /// Builds an emitCommand message whose dataJson is a JSON string inside the outer JSON, so each
    /// quote in dataJson is escaped. For example, ("command:dance", "{}") gives
    /// {"action":"emitCommand","event":"command:dance","dataJson":"{}"}. Backslashes are not
    /// escaped, so the data must not contain any.
    /// </summary>
    private static string Command(string eventName, string dataJson) =>
        $"{{\"action\":\"emitCommand\",\"event\":\"{eventName}\",\"dataJson\":\"{dataJson.Replace("\"", "\\\"")}\"}}";

    [Fact]
    public void PairLinkConnectsAndThePageGetsStateAndAcksUntilItDisconnects()
    {
        // Code 000000 differs from RelayFixture.Code, so the relay refuses the exchange and the
        // form shows the error label instead of connecting.
        using (var refused = new RunningApp(() => new MainForm(new SettingsStore(), $"curzordroid://pair?host={relay.Host}&code=000000")))
        {
            Label? PairingError() => RunningApp.Find<Label>(refused.Form).SingleOrDefault(l => l.Visible && l.Text == "Invalid pairing code");
            RelayFixture.WaitFor(() => refused.OnUi(PairingError) is not null, "the pairing error");
            // A PreferredWidth no larger than Width means the label's whole text fits without
            // being cut off.
            Assert.True(refused.OnUi(() => PairingError()!.PreferredWidth <= PairingError()!.Width), "the pairing error is clipped");
        }

        // This run uses the right code, so once the socket connects, the exchanged token must
        // already be saved in settings.json.
        using var app = new RunningApp(() => new MainForm(new SettingsStore(), $"curzordroid://pair?host={relay.Host}&code={RelayFixture.Code}"));
        app.WaitForOutput(SocketConnected);
        app.WaitForOutput(NativeState);
        Assert.Equal(RelayFixture.Token, SettingsStore.Load().AuthToken);

        // Counts the state pushes before the command, so a higher count afterwards shows the
        // command led to a fresh state push to the page.
        var states = app.Count(NativeState);
        app.PostFromPage(Command("command:composer_action", "{\"action\":\"model\",\"id\":\"model-b\"}"));
        app.WaitForOutput("window.CurzordroidCommandResult?.(true, \"\");");
        app.WaitForOutput("model-b");
        Assert.True(app.Count(NativeState) > states);

        // win-9 is not a window the relay knows, and command:dance is not a supported event. Both
        // are still acknowledged, with ok false and an error text.
        app.PostFromPage(Command("command:switch_window", "{\"windowId\":\"win-9\"}"));
        app.WaitForOutput("window.CurzordroidCommandResult?.(false, \"Unknown window: win-9\");");
        app.PostFromPage(Command("command:dance", "{}"));
        app.WaitForOutput("window.CurzordroidCommandResult?.(false, \"Command not supported via native bridge: command:dance\");");

        app.PostFromPage("{\"action\":\"disconnect\"}");
        // After disconnect, the bridge reports that it is not connected and the form shows its
        // ConnectPanel again.
        RelayFixture.WaitFor(() => !Bridge.IsConnected && app.OnUi(() => RunningApp.Find<ConnectPanel>(app.Form).Single().Visible), "the connect panel");
    }

    [Fact]
    public void StartReconnectsToTheSavedHost()
    {
        // The paired host is saved inside the factory, which runs on the UI thread after
        // RunningApp has taken its SavedSettings snapshot, so disposing the run puts the user's
        // file back.
        using var app = new RunningApp(() =>
        {
            new SettingsStore().SavePairedHost(relay.Host, RelayFixture.Token);
            return new MainForm(SettingsStore.Load());
        });
        app.WaitForOutput(SocketConnected);
        Assert.True(Bridge.IsConnected);
    }

    [Fact]
    public void ScannedQrPairsAndConnects()
    {
        // The camera variable is cleared in finally so that later tests see no webcam again.
        try
        {
            using var app = new RunningApp(() => new MainForm(new SettingsStore()));
            // The click runs on a pool thread because OnUi waits for the click to return, and the
            // click does not return while the Camera message box is open. Waiting on the test
            // thread would block before the OK button could be clicked.
            var scanWithoutWebcam = Task.Run(() => app.OnUi(() =>
            {
                RunningApp.Find<Button>(app.Form).First(b => b.Text == "Scan QR to Start").PerformClick();
                return true;
            }));
            RelayFixture.WaitFor(() => app.OnUi(() => OpenForm("Camera")) is not null, "the no-webcam message");
            app.Click(app.OnUi(() => OpenForm("Camera")!), "OK");
            RelayFixture.WaitFor(() => scanWithoutWebcam.IsCompleted, "the scanner to close without a webcam");

            // With the variable set to the QR image that the relay wrote, camera 0 opens and its
            // frame is that image, so the scan reads the pair link and connects.
            Environment.SetEnvironmentVariable("CURSORMOTE_CAMERA_IMAGE", relay.QrPath);
            app.Click(app.Form, "Scan QR to Start");
            app.WaitForOutput(SocketConnected);
            Assert.Equal(relay.Host, SettingsStore.Load().ServerUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CURSORMOTE_CAMERA_IMAGE", null);
        }
    }

    [Fact]
    public void BackgroundToastsApproveAndRejectOnTheRelay()
    {
        // A connect link carries the token itself, so no code exchange takes place.
        using var app = new RunningApp(() => new MainForm(new SettingsStore(), $"curzordroid://connect?host={relay.Host}&token={RelayFixture.Token}"));
        app.WaitForOutput(SocketConnected);

        // For this message, the relay asks for approval. The program writes the approval toast to
        // its output as title, body and button labels.
        app.PostFromPage(Command("command:send_message", "{\"text\":\"build it\"}"));
        app.WaitForOutput("[toast approval] Action required — webshop | Waiting for approval: echo \"build it\" [Approve] [Reject] [View]");
        app.Click(Toast(app), "Approve");
        app.WaitForOutput("[toast task] Task completed — webshop | Finished: ");
        // Approving closes the approval toast and leaves only the task-completed toast open.
        RelayFixture.WaitFor(() => Bridge.CursorState.PendingApprovalCount == 0 && app.OnUi(() => Toasts().Count()) == 1, "the approval toast to close");

        app.PostFromPage(Command("command:send_message", "{\"text\":\"drop it\"}"));
        app.WaitForOutput("echo \"drop it\" [Approve] [Reject] [View]");
        // Toast(app) takes the last open toast, which here is the new approval toast.
        app.Click(Toast(app), "Reject");
        RelayFixture.WaitFor(() => Bridge.CursorState.AgentActivityText == "Rejected" && Bridge.CursorState.PendingApprovalCount == 0, "the rejection");
    }

    [Fact]
    public void UpdateIsCheckedAtStartAndThePageChecksAndDownloadsIt()
    {
        // The server sets CURSORMOTE_UPDATE_MANIFEST before the form is created, so the check at
        // start goes to this server and counts exactly one manifest request.
        using var server = new UpdateServer(UpdateServiceTests.NewerManifest);
        using var app = new RunningApp(() => new MainForm(new SettingsStore(), $"curzordroid://connect?host={relay.Host}&token={RelayFixture.Token}"));
        RelayFixture.WaitFor(() => server.ManifestRequests == 1, "the check at start");
        app.WaitForOutput(SocketConnected);

        app.PostFromPage("{\"action\":\"checkForUpdate\"}");
        // The result carries the manifest's winVersionName, winVersionCode and winReleaseNotes.
        app.WaitForOutput("window.CurzordroidUpdateResult?.({\"status\":\"available\",\"version\":\"1.1.0\",\"code\":10100,\"notes\":\"Dark theme\"});");
        app.PostFromPage("{\"action\":\"downloadUpdate\"}");
        app.WaitForOutput("window.CurzordroidUpdateResult?.({\"status\":\"ready\"});");

        // Turning auto-update off must be saved without losing the token already in settings.json.
        app.PostFromPage("{\"action\":\"setAutoUpdate\",\"enabled\":false}");
        RelayFixture.WaitFor(() => !SettingsStore.Load().AutoUpdateEnabled, "the auto-update choice in settings.json");
        Assert.Equal(RelayFixture.Token, SettingsStore.Load().AuthToken);
    }

    /// <summary>
    /// Toast windows are found by their caption among all open forms.
    /// </summary>
    private static IEnumerable<Form> Toasts() => Application.OpenForms.Cast<Form>().Where(f => f.Text == "Cursormote notification");

    private static Form? OpenForm(string text) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == text);

    /// <summary>
    /// Reads the form list on the UI thread through OnUi.
    /// </summary>
    private static Form Toast(RunningApp app) => app.OnUi(() => Toasts().Last());
}
