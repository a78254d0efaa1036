/*
 * Four route choices with fixed numeric values, MicDock being zero.
 */
namespace MicDock.Host.Services;

public enum MicRoute
{
    MicDock = 0,
    VbCable = 1,
    Fallback = 2,
    None = 3,
}
