/*
 * Four lamp states with fixed numeric values, OffAir being zero.
 */
namespace MicDock.Host.Services;

public enum LampState
{
    OffAir = 0,
    OnAir = 1,
    Muted = 2,
    Reconnecting = 3,
}
