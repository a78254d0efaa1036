namespace MicDock.Host.Audio;

/// <summary>Tuning of <see cref="DpdfNetFilter"/>.</summary>
public sealed record DpdfNetOptions
{
    /// <summary>
    /// Level (dBFS, 16 kHz band) the model's input is brought to; the gain is taken off its
    /// output again. NaN turns leveling off.
    /// </summary>
    public float LevelTargetDb { get; init; } = -26f;

    public float LevelMinGainDb { get; init; } = -12f;
    public float LevelMaxGainDb { get; init; } = 24f;

    /// <summary>Pass-through for about 3 s whenever the model runs slower than real time.</summary>
    public bool FallBehindGuard { get; init; } = true;

    /// <summary>Lowest gain for the band above the model's 8 kHz, which follows the model's 4 to 7.5 kHz gain.</summary>
    public float HighBandFloorDb { get; init; } = -30f;

    /// <summary>Deepest suppression in dB; 0 or less means no limit.</summary>
    public float AttenuationLimitDb { get; init; }
}
