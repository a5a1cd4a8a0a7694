/*
 * Runs UpdateService against a local HttpListener and stores the listener's address in
 * CURSORMOTE_UPDATE_MANIFEST. The server answers /version.json with the given manifest, with {url}
 * replaced by its own address, answers any other path with the installer text, and counts manifest
 * requests. The tests cover the JSON answer for the page, the State that automatic checks, manual
 * checks and downloads leave behind, and the foreground count kept by AppVisibility.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Cursormote.Services;
using Xunit;

namespace Cursormote.Tests;

/// <summary>Serves an update manifest and an installer on 127.0.0.1 and points UpdateService at it.</summary>
public sealed class UpdateServer : IDisposable
{
    public const string Installer = "installer bytes";
    private readonly HttpListener _listener = new();

    public UpdateServer(string manifest)
    {
        // Picks a random port from 20000 to 39999, and Start throws if that port is taken.
        var port = new Random().Next(20000, 40000);
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Environment.SetEnvironmentVariable("CURSORMOTE_UPDATE_MANIFEST", Url + "version.json");
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // Any other path, such as setup.exe, gets the installer bytes.
                var isManifest = context.Request.Url.AbsolutePath == "/version.json";
                if (isManifest)
                    ManifestRequests++;
                var body = Encoding.UTF8.GetBytes(isManifest ? manifest.Replace("{url}", Url) : Installer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }

    /// <summary>
    /// Incremented on the listener task and read by tests that poll with WaitFor.
    /// </summary>
    public int ManifestRequests { get; private set; }

    public void Dispose()
    {
        // Closing the listener makes the pending GetContextAsync fail, which ends the serve task.
        Environment.SetEnvironmentVariable("CURSORMOTE_UPDATE_MANIFEST", null);
        _listener.Close();
    }
}

[Collection("serial")]
public sealed class UpdateServiceTests
{
    /// <summary>
    /// A manifest for 1.1.0 with code 10100, whose installer URL points at the test server.
    /// </summary>
    public const string NewerManifest = "{\"winVersionCode\":10100,\"winVersionName\":\"1.1.0\",\"winUrl\":\"{url}setup.exe\",\"winReleaseNotes\":\"Dark theme\"}";

    [Fact]
    public async Task NewerVersionIsAvailableAndItsInstallerIsDownloaded()
    {
        using var server = new UpdateServer(NewerManifest);
        var updates = new UpdateService();

        using var result = JsonDocument.Parse(await updates.CheckForUpdateJsonAsync());
        Assert.Equal("available", result.RootElement.GetProperty("status").GetString());
        Assert.Equal("1.1.0", result.RootElement.GetProperty("version").GetString());
        Assert.Equal("Dark theme", result.RootElement.GetProperty("notes").GetString());

        await updates.DownloadUpdateAsync();
        Assert.Equal(UpdateUiState.ReadyToInstall, updates.State);
        // The installer is saved in the temp folder's Cursormote directory, under a name built
        // from the version.
        Assert.Equal(UpdateServer.Installer, File.ReadAllText(Path.Combine(Path.GetTempPath(), "Cursormote", "Cursormote-Setup-1.1.0.exe")));
    }

    [Fact]
    public async Task SameVersionOrAManifestWithoutInstallerIsUpToDate()
    {
        // This manifest gives 1.0.0 with code 10000 and no win keys. Both the page check and a
        // forced manual check report up to date.
        using (new UpdateServer("{\"versionCode\":10000,\"versionName\":\"1.0.0\",\"exeUrl\":\"{url}setup.exe\"}"))
        {
            Assert.Contains("\"uptodate\"", await new UpdateService().CheckForUpdateJsonAsync());
            var updates = new UpdateService();
            await updates.CheckForUpdatesAsync(force: true, manual: true);
            Assert.Equal(UpdateUiState.UpToDate, updates.State);
        }

        // A newer version without winUrl still counts as up to date.
        using (new UpdateServer("{\"winVersionCode\":10100,\"winVersionName\":\"1.1.0\"}"))
        {
            var updates = new UpdateService();
            await updates.CheckForUpdatesAsync(force: true, manual: true);
            Assert.Equal(UpdateUiState.UpToDate, updates.State);
        }
    }

    [Fact]
    public async Task AutomaticChecksShowAvailableUpdatesAndErrorsOnlyWithAutoUpdateOn()
    {
        using (new UpdateServer(NewerManifest))
        {
            // With auto-update off, an automatic check leaves State at Idle even when an update
            // exists. With it on, State becomes Available.
            var off = new UpdateService { AutoUpdateEnabled = false };
            await off.CheckForUpdatesAsync();
            Assert.Equal(UpdateUiState.Idle, off.State);
            var on = new UpdateService();
            await on.CheckForUpdatesAsync();
            Assert.Equal(UpdateUiState.Available, on.State);
            await on.DownloadUpdateAsync();
            Assert.Equal(UpdateUiState.ReadyToInstall, on.State);
        }

        // Port 9 on loopback is expected to refuse the connection, so every check fails. The page
        // gets an error status, a quiet automatic check stays Idle, and a manual check sets Error
        // with a message.
        Environment.SetEnvironmentVariable("CURSORMOTE_UPDATE_MANIFEST", "http://127.0.0.1:9/version.json");
        try
        {
            Assert.Contains("\"error\"", await new UpdateService().CheckForUpdateJsonAsync());
            var quiet = new UpdateService { AutoUpdateEnabled = false };
            await quiet.CheckForUpdatesAsync();
            Assert.Equal(UpdateUiState.Idle, quiet.State);
            var manual = new UpdateService { AutoUpdateEnabled = false };
            await manual.CheckForUpdatesAsync(manual: true);
            Assert.Equal(UpdateUiState.Error, manual.State);
            Assert.NotNull(manual.ErrorMessage);
        }
        finally
        {
            Environment.SetEnvironmentVariable("CURSORMOTE_UPDATE_MANIFEST", null);
        }
    }

    [Fact]
    public void ForegroundIsCountedAcrossWindows()
    {
        var changes = new List<bool>();
        Action<bool> record = changes.Add;
        AppVisibility.Changed += record;
        try
        {
            // Entering and leaving nest like a counter. Two enters need two leaves, and an extra
            // leave does not push the count below zero. Changed fires only when the count moves
            // between zero and one, which gives true, false, true, false.
            AppVisibility.EnterForeground();
            AppVisibility.EnterForeground();
            AppVisibility.LeaveForeground();
            Assert.True(AppVisibility.IsInForeground);
            AppVisibility.LeaveForeground();
            AppVisibility.LeaveForeground();
            Assert.False(AppVisibility.IsInForeground);
            AppVisibility.EnterForeground();
            AppVisibility.LeaveForeground();
        }
        finally
        {
            AppVisibility.Changed -= record;
        }

        Assert.Equal(new[] { true, false, true, false }, changes);
    }
}
