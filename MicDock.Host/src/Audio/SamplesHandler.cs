/*
 * Callback signature for receiving one read-only span of float samples.
 */
namespace MicDock.Host.Audio;

public delegate void SamplesHandler(ReadOnlySpan<float> samples);
