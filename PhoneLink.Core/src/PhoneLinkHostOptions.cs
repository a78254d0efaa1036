namespace PhoneLink.Core;

/// <summary>What a <see cref="PhoneLinkHost"/> listens with, and who it lets in.</summary>
public sealed class PhoneLinkHostOptions
{
    public required DeviceIdentity Identity { get; init; }
    public required PinStore Pins { get; init; }
    public IReadOnlyList<IPhoneLinkModule> Modules { get; init; } = [];
    public string PcName { get; init; } = Environment.MachineName;
    public string? MdnsInstanceName { get; init; }
    /// <summary>The first port tried; the host takes the first free one of PortCount.</summary>
    public int BasePort { get; init; } = 47641;
    public int PortCount { get; init; } = 1;
    /// <summary>Listen on 127.0.0.1 only (phones then come through adb reverse).</summary>
    public bool LoopbackOnly { get; init; }
    public bool AdvertiseMdns { get; init; }
    /// <summary>False: a phone that shows the invite token is approved on the PC side at once.</summary>
    public bool RequireExplicitApproval { get; init; } = true;
    /// <summary>How long a pairing request waits for both sides.</summary>
    public TimeSpan PairingTimeout { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>A link that has sent nothing for this long is dropped; pings go out at a third of it.</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(15);
}
