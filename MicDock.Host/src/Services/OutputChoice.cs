namespace MicDock.Host.Services;

/// <summary>
/// Where the voice goes: the render device MicDock plays into (null = software clock) and the
/// microphone apps pick to hear it (<see cref="AppMicName"/>, its id <see cref="CaptureId"/>).
/// </summary>
public sealed record OutputChoice(MicRoute Route, string? RenderId, string? RenderName, string AppMicName, string? CaptureId)
{
    /// <summary>True when apps have a microphone that carries the voice.</summary>
    public bool HasVirtualMic => Route is MicRoute.MicDock or MicRoute.VbCable;
}
