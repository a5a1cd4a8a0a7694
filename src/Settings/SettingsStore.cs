/*
 * Stores connection settings as indented JSON under LocalApplicationData\Cursormote. Load returns
 * defaults when the file is missing, unreadable or invalid. SavePairedHost records a paired host
 * and writes the file straight away.
 */
using System;
using System.IO;
using System.Text.Json;
using Cursormote.Models;

namespace Cursormote.Settings;

public sealed class SettingsStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Cursormote");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");

    public string ServerUrl { get; set; } = "";
    public string AuthToken { get; set; } = "";
    public string PcHostname { get; set; } = "";

    public bool AutoUpdateEnabled { get; set; } = true;

    /// <summary>
    /// A new ConnectionConfig is built on each read, so changes made to it do not reach the store.
    /// </summary>
    public ConnectionConfig Config => new()
    {
        ServerUrl = ServerUrl,
        AuthToken = AuthToken,
        PcHostname = PcHostname
    };

    public static SettingsStore Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return new SettingsStore();
            return JsonSerializer.Deserialize<SettingsStore>(File.ReadAllText(FilePath)) ?? new SettingsStore();
        }
        catch
        {
            return new SettingsStore();
        }
    }

    public void Save()
    {
        // Creates the folder before the first write. Unlike Load, exceptions are not caught here.
        Directory.CreateDirectory(Dir);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(FilePath, json);
    }

    public void SavePairedHost(string serverUrl, string token)
    {
        var normalized = serverUrl.Trim();
        // The hostname is the text before the first colon, e.g. 'box.ts.net:3847' gives
        // 'box.ts.net'.
        var hostname = normalized.Split(':')[0].Trim();
        ServerUrl = normalized;
        AuthToken = token.Trim();
        PcHostname = hostname;
        Save();
    }
}
