/*
 * Relay URL, auth token and hostname, fixed at initialization.
 */
namespace Cursormote.Models;

public sealed class ConnectionConfig
{
    public string ServerUrl { get; init; } = "";
    public string AuthToken { get; init; } = "";
    public string PcHostname { get; init; } = "";
}
