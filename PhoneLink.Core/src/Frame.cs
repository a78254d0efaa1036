/*
 * Byte constants for the frame types and channel numbers. The frame types form two ranges:
 * 0x01–0x03 and 0x10–0x13. The channels are numbered from 0.
 */
namespace PhoneLink.Core;

/// <summary>Wire frame type constants.</summary>
public static class FrameType
{
    public const byte Json = 0x01;
    public const byte Ping = 0x02;
    public const byte Pong = 0x03;
    public const byte VideoConfig = 0x10;
    public const byte VideoFrame = 0x11;
    public const byte AudioConfig = 0x12;
    public const byte AudioFrame = 0x13;
}

public static class Channels
{
    public const byte Control = 0;
    public const byte WebcamVideo = 1;
    public const byte WebcamAudio = 2;
}
