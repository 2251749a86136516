namespace Fader.Audio;

/// <summary>
/// A point-in-time copy of one of the machine's audio endpoints.
/// Nothing holds a live COM reference to it.
/// </summary>
public sealed class AudioDevice
{
    public required string Id { get; init; }
    public required Flow Flow { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Empty unless set.
    /// </summary>
    public string Short { get; init; } = "";

    /// <summary>Raw PKEY_AudioEndpoint_FormFactor value.</summary>
    public int FormFactor { get; init; }

    /// <summary>Whether the endpoint is a Bluetooth device.</summary>
    public bool Bluetooth { get; init; }

    public float Volume { get; set; }
    public bool Muted { get; set; }

    /// <summary>
    /// A shallow copy; every field is a string, a number or a bool.
    /// </summary>
    public AudioDevice Copy() => (AudioDevice)MemberwiseClone();
}
