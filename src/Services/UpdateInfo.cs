/*
 * Describes an available update with init-only properties: version name and code, download URL and
 * optional notes.
 */
namespace Cursormote.Services;

public sealed class UpdateInfo
{
    public string VersionName { get; init; } = "";
    public int VersionCode { get; init; }
    public string DownloadUrl { get; init; }
    public string? ReleaseNotes { get; init; }
}
