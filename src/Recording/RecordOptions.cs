namespace Clip.Recording;

/// <summary>
/// What one recording should produce: the format plus the capture switches.
/// </summary>
public sealed record RecordOptions(
    RecordFormat Format, bool SystemAudio, bool Microphone, bool Cursor, int Fps)
{
    /// <summary>Which AudioMixer to build; null leaves the choice to the caller.</summary>
    internal Func<AudioMixer>? MixerFactory { get; init; }

    /// <summary>Noise cut for the mic stream.</summary>
    public bool Denoise { get; init; }

    /// <summary>Fixed encoder video bitrate (bps); null uses the default.</summary>
    public int? Bitrate { get; init; }

    /// <summary>
    /// Microphone device override for this recording; null uses the default device.
    /// </summary>
    public string? MicDevice { get; init; }
}
