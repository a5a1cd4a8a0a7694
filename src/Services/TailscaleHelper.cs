/*
 * Works out whether a host is reached through Tailscale and whether this PC is ready to reach it.
 * IsTailscaleHost classifies the host, IsVpnActive checks network adapters and IsInstalled looks
 * for tailscale.exe. ConnectHint combines these into a message or null, and OpenTailscale opens
 * the download page or runs the CLI.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace Cursormote.Services;

public static class TailscaleHelper
{
    /// <summary>
    /// Matches dotted quads that start with 100., e.g. 100.64.1.2. The octets are not
    /// range-checked.
    /// </summary>
    private static readonly Regex TailscaleIp = new(@"^100\.(\d{1,3}\.){2}\d{1,3}$", RegexOptions.Compiled);

    public static bool IsTailscaleHost(string host)
    {
        var h = host.ToLowerInvariant()
            .Replace("http://", "")
            .Replace("https://", "")
            .Split(':')[0];
        if (h.EndsWith(".ts.net", StringComparison.Ordinal))
            return true;
        if (TailscaleIp.IsMatch(h))
            return true;
        // MagicDNS short hostnames (e.g. windows-1) resolve via Tailscale
        if (h.Contains('.'))
            return false;
        // A dotless name such as 'windows-1' counts as Tailscale. An empty or blank string does
        // not.
        return !string.IsNullOrWhiteSpace(h);
    }

    public static bool IsInstalled()
    {
        var paths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tailscale", "tailscale.exe")
        };
        return paths.Any(File.Exists) || FindOnPath("tailscale") != null;
    }

    public static bool IsVpnActive()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up)
                    continue;
                var desc = nic.Description.ToLowerInvariant();
                // Any adapter that is up and has tailscale or wintun in its description counts. An
                // enumeration exception yields false.
                if (desc.Contains("tailscale") || desc.Contains("wintun"))
                    return true;
            }
        }
        catch { /* ignore */ }
        return false;
    }

    public static string? ConnectHint(string targetHost)
    {
        // Null means no hint is needed, because the host is not a Tailscale one or the VPN is
        // already up.
        if (!IsTailscaleHost(targetHost))
            return null;
        if (IsVpnActive())
            return null;
        if (!IsInstalled())
            return "Install Tailscale on this PC and sign in with the same account as the host PC.";
        return "Turn on Tailscale VPN on this PC to reach the host remotely.";
    }

    public static void OpenTailscale()
    {
        if (!IsInstalled())
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://tailscale.com/download/windows") { UseShellExecute = true });
            }
            catch { /* ignore */ }
            return;
        }

        // The lookup tries PATH first, then the Program Files path. The LocalApplicationData path
        // checked by IsInstalled is not tried here.
        var exe = FindOnPath("tailscale")
                  ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");
        try
        {
            // CLI "up" turns the VPN on without opening the Tailscale UI window.
            Process.Start(new ProcessStartInfo(exe, "up")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }
        catch
        {
            // If starting the CLI throws, the tailscale: URI is opened through the shell instead.
            try
            {
                Process.Start(new ProcessStartInfo("tailscale://") { UseShellExecute = true });
            }
            catch { /* ignore */ }
        }
    }

    private static string? FindOnPath(string name)
    {
        // Splits PATH on semicolons, drops empty entries and returns the first directory that
        // contains name.exe.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var p = Path.Combine(dir.Trim(), name + ".exe");
            if (File.Exists(p))
                return p;
        }
        return null;
    }
}
