/*
 * Checks how TailscaleHelper tells tailnet hosts from other hosts, and when it asks the user to
 * install Tailscale. Also checks that SettingsStore saves a paired host trimmed, derives the PC
 * hostname from it, and falls back to an empty URL when settings.json cannot be read.
 */
using Cursormote.Services;
using Cursormote.Settings;
using Xunit;

namespace Cursormote.Tests;

[Collection("serial")]
public sealed class HostTests
{
    [Fact]
    public void TailscaleHostsAreTailnetNamesAndAddressesAndShortNames()
    {
        Assert.True(TailscaleHelper.IsTailscaleHost("desk.tail1234.ts.net:3847"));
        Assert.True(TailscaleHelper.IsTailscaleHost("http://100.101.2.3:3847"));
        Assert.True(TailscaleHelper.IsTailscaleHost("WINDOWS-1:3847"));
        Assert.False(TailscaleHelper.IsTailscaleHost("192.168.1.20:3847"));
        Assert.False(TailscaleHelper.IsTailscaleHost("127.0.0.1:3847"));
        Assert.False(TailscaleHelper.IsTailscaleHost(":3847"));
    }

    [Fact]
    public void ConnectHintAsksForTailscaleOnlyForATailnetHostWithoutTheVpn()
    {
        Assert.Null(TailscaleHelper.ConnectHint("127.0.0.1:3847"));
        // This machine has neither Tailscale nor its network interface.
        Assert.Equal("Install Tailscale on this PC and sign in with the same account as the host PC.",
            TailscaleHelper.ConnectHint("desk.tail1234.ts.net:3847"));
    }

    [Fact]
    public void PairedHostIsSavedAndLoaded()
    {
        // Restores the user's settings.json when the test ends.
        using var saved = new SavedSettings();
        new SettingsStore { AutoUpdateEnabled = false }.SavePairedHost(" desk.tail1234.ts.net:3847 ", " token-1 ");

        var loaded = SettingsStore.Load();
        Assert.Equal("desk.tail1234.ts.net:3847", loaded.ServerUrl);
        Assert.Equal("token-1", loaded.AuthToken);
        Assert.Equal("desk.tail1234.ts.net", loaded.Config.PcHostname);
        Assert.False(loaded.AutoUpdateEnabled);

        // A file that is not valid JSON loads as defaults, with an empty ServerUrl.
        File.WriteAllText(SavedSettings.Path, "{ broken");
        Assert.Equal("", SettingsStore.Load().ServerUrl);
    }
}
