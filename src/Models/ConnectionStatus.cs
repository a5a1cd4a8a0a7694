/*
 * Relay link states; only Connected counts as connected.
 */
namespace Cursormote.Models;

public enum ConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Error,
}
