namespace MicDock.Host.Services;

public enum LampState
{
    /// <summary>
    /// Explicit values keep the states stable if they are stored or compared as numbers.
    /// </summary>
    OffAir = 0,
    OnAir = 1,
    Muted = 2,
    Reconnecting = 3,
}
