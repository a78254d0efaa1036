namespace MicDock.Host.Services;

/// <summary>A playback device the user can pick.</summary>
public sealed record RenderDevice(string Id, string Name);
