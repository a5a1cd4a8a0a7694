/*
 * Update states from checking through download to install.
 */
namespace Cursormote.Services;

public enum UpdateUiState
{
    Idle,
    Checking,
    Available,
    Downloading,
    ReadyToInstall,
    UpToDate,
    Error,
}
