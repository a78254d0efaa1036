/*
 * Result codes for an install attempt, with explicit fixed numeric values.
 */
namespace MicDock.Host.Services;

public enum CableInstallOutcome
{
    Installed = 0,
    AlreadyPresent = 1,
    CancelledByUser = 2,
    DownloadFailed = 3,
    HashMismatch = 4,
    LaunchFailed = 5,
    TimedOutWaitingForDevice = 6,
}
