/*
 * Checks the three forms PairingParser accepts: a pair link with host and code, a connect link
 * with host and token, and JSON with serverUrl and token. Surrounding spaces, an upper-case scheme
 * and percent-encoded values are accepted. Another scheme, a missing host, an unknown link kind or
 * broken JSON each give null.
 */
using Cursormote.Pairing;
using Xunit;

namespace Cursormote.Tests;

public sealed class PairingTests
{
    [Fact]
    public void ParsesPairLinksConnectLinksAndJsonAndRejectsOtherText()
    {
        var pair = PairingParser.Parse(" curzordroid://pair?host=pc-1%3A3847&code=123456 ");
        Assert.Equal("pc-1:3847", pair!.Host);
        Assert.Equal("123456", pair.Code);
        Assert.Null(pair.Token);

        // %2B decodes to + in the token, and the query parameters may come in any order.
        var connect = PairingParser.Parse("CURZORDROID://connect?token=t%2Bk&host=127.0.0.1:3847");
        Assert.Equal("127.0.0.1:3847", connect!.Host);
        Assert.Equal("t+k", connect.Token);

        var json = PairingParser.Parse("{\"serverUrl\":\"pc-2:3847\",\"token\":\"abc\"}");
        Assert.Equal("pc-2:3847", json!.Host);
        Assert.Equal("abc", json.Token);

        Assert.Null(PairingParser.Parse("https://example.com/?host=pc&code=1"));
        Assert.Null(PairingParser.Parse("curzordroid://pair?code=123456"));
        Assert.Null(PairingParser.Parse("curzordroid://open?host=pc-1:3847"));
        Assert.Null(PairingParser.Parse("{\"code\":\"123456\"}"));
        Assert.Null(PairingParser.Parse("{not json"));
    }
}
