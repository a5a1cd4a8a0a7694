/*
 * Checks a JSON version manifest for a newer Windows build, downloads its installer to the temp
 * folder and launches it. Calls must come in order: a check stores _lastInfo, which
 * DownloadUpdateAsync needs, and a finished download stores _pendingInstaller, which
 * InstallPendingUpdate needs. Progress moves through UpdateUiState, and Changed fires on every
 * state change and on each progress step so a UI can redraw.
 */
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Diagnostics;

namespace Cursormote.Services;

public sealed class UpdateService
{
    /// <summary>
    /// An environment variable, when set, replaces the built-in manifest location.
    /// </summary>
    public static string VersionManifestUrl =>
        Environment.GetEnvironmentVariable("CURSORMOTE_UPDATE_MANIFEST") ?? "https://updates.example/downloads/version.json";

    readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// MinValue makes the first unforced check run at once.
    /// </summary>
    DateTime _lastCheck = DateTime.MinValue;
    UpdateInfo? _lastInfo;
    string? _pendingInstaller;

    public UpdateUiState State { get; private set; } = UpdateUiState.Idle;
    public int DownloadProgress { get; private set; }
    public string? ErrorMessage { get; private set; }
    public bool AutoUpdateEnabled { get; set; } = true;

    public event Action? Changed;

    public static string CurrentVersionName =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>
    /// Packs the version as Major*10000 + Minor*100 + Build, so 1.4.12 gives 10412 and Revision is
    /// ignored; the order stays correct only while Minor and Build stay below 100.
    /// </summary>
    public static int CurrentVersionCode
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            if (v is null) return 0;
            return v.Major * 10000 + v.Minor * 100 + v.Build;
        }
    }

    /// <summary>
    /// Windows-specific keys win over the older generic ones. True only when a positive version
    /// code and a non-blank URL were found. A non-numeric code makes GetInt32 throw, which lands in
    /// the caller's catch.
    /// </summary>
    static bool TryReadWinManifest(JsonElement root, out int remoteCode, out UpdateInfo info)
    {
        remoteCode = 0;
        info = new UpdateInfo();

        if (root.TryGetProperty("winVersionCode", out var winCode))
            remoteCode = winCode.GetInt32();
        else if (root.TryGetProperty("versionCode", out var legacyCode))
            remoteCode = legacyCode.GetInt32();

        var name = root.TryGetProperty("winVersionName", out var winName)
            ? winName.GetString() ?? ""
            : root.TryGetProperty("versionName", out var legacyName)
                ? legacyName.GetString() ?? ""
                : "";

        var url = root.TryGetProperty("winUrl", out var winUrl)
            ? winUrl.GetString()
            : root.TryGetProperty("exeUrl", out var legacyUrl)
                ? legacyUrl.GetString()
                : null;

        var notes = root.TryGetProperty("winReleaseNotes", out var winNotes)
            ? winNotes.GetString()
            : root.TryGetProperty("releaseNotes", out var legacyNotes)
                ? legacyNotes.GetString()
                : null;

        info = new UpdateInfo
        {
            VersionName = name,
            VersionCode = remoteCode,
            DownloadUrl = url,
            ReleaseNotes = notes,
        };

        return remoteCode > 0 && !string.IsNullOrWhiteSpace(url);
    }

    public async Task CheckForUpdatesAsync(bool force = false, bool manual = false, CancellationToken ct = default)
    {
        // Unforced checks within 15 minutes of the last one return quietly. The timestamp is taken
        // before the request, so a failed check also counts toward the interval.
        if (!force && DateTime.UtcNow - _lastCheck < _checkInterval)
            return;

        _lastCheck = DateTime.UtcNow;
        // Only manual checks report Checking and UpToDate; background checks change state only
        // when an update is found or an error occurs.
        if (manual) SetState(UpdateUiState.Checking);

        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var json = await http.GetStringAsync(VersionManifestUrl, ct);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (!TryReadWinManifest(root, out var remoteCode, out var info))
            {
                if (manual) SetState(UpdateUiState.UpToDate);
                return;
            }

            if (remoteCode > CurrentVersionCode)
            {
                // Stored even when no state change follows, so a later download can still use it.
                _lastInfo = info;
                if (manual || AutoUpdateEnabled)
                    SetState(UpdateUiState.Available);
            }
            else if (manual)
            {
                SetState(UpdateUiState.UpToDate);
            }
        }
        catch (Exception ex)
        {
            // Background errors stay silent while auto-update is off.
            if (manual || AutoUpdateEnabled)
            {
                ErrorMessage = ex.Message;
                SetState(UpdateUiState.Error);
            }
        }
    }

    /// <summary>
    /// JSON for WebView UI: { status: available|uptodate|error, version?, code?, notes? }
    /// </summary>
    public async Task<string> CheckForUpdateJsonAsync(CancellationToken ct = default)
    {
        // Ignores the check interval and never calls SetState, but still refreshes _lastInfo for a
        // later download.
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var json = await http.GetStringAsync(VersionManifestUrl, ct);
            using var doc = JsonDocument.Parse(json);
            if (TryReadWinManifest(doc.RootElement, out var remoteCode, out var info) && remoteCode > CurrentVersionCode)
            {
                _lastInfo = info;
                return JsonSerializer.Serialize(new
                {
                    status = "available",
                    version = info.VersionName,
                    code = remoteCode,
                    notes = info.ReleaseNotes ?? "",
                });
            }

            // An unusable manifest and a remote version that is not newer both report "uptodate".
            return JsonSerializer.Serialize(new { status = "uptodate", version = CurrentVersionName });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { status = "error", error = ex.Message });
        }
    }

    public async Task DownloadUpdateAsync(CancellationToken ct = default)
    {
        var info = _lastInfo;
        // Nothing happens until a check has found an update with a download URL.
        if (info?.DownloadUrl is null) return;

        SetState(UpdateUiState.Downloading);
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "Cursormote");
            Directory.CreateDirectory(tempDir);
            // The name includes the version, and File.Create overwrites an earlier file of the
            // same name.
            var dest = Path.Combine(tempDir, $"Cursormote-Setup-{info.VersionName}.exe");

            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // Reading headers first lets the body stream in chunks, which is what allows progress
            // reports.
            using var response = await http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header this is -1 and no progress is reported.
            var total = response.Content.Headers.ContentLength ?? -1;
            using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var file = File.Create(dest);

            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await stream.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                if (total > 0)
                {
                    // The product is computed in long, so large files cannot overflow: 10 MB read
                    // of 40 MB gives 25.
                    DownloadProgress = (int)(read * 100 / total);
                    Changed?.Invoke();
                }
            }

            _pendingInstaller = dest;
            SetState(UpdateUiState.ReadyToInstall);
        }
        catch (Exception ex)
        {
            // Cancellation also lands here and is shown as an error.
            ErrorMessage = ex.Message;
            SetState(UpdateUiState.Error);
        }
    }

    public void InstallPendingUpdate()
    {
        // Returns silently if nothing was downloaded or the file has since been removed.
        if (_pendingInstaller is null || !File.Exists(_pendingInstaller)) return;

        try
        {
            // Shell execution lets the operating system open the installer; on success State is
            // left unchanged.
            Process.Start(new ProcessStartInfo(_pendingInstaller)
            {
                UseShellExecute = true,
                Arguments = "/SILENT",
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            SetState(UpdateUiState.Error);
        }
    }

    /// <summary>
    /// Clears only the visible state; the found update and any downloaded installer stay usable.
    /// </summary>
    public void Dismiss() => SetState(UpdateUiState.Idle);

    /// <summary>
    /// Every state change goes through here so listeners are notified; handlers run on whichever
    /// thread made the change.
    /// </summary>
    void SetState(UpdateUiState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
