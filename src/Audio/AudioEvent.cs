namespace Fader.Audio;

/// <summary>One change reported by the audio side, with the id of
/// the device or session it concerns when there is one.</summary>
public readonly record struct AudioEvent(AudioChange Kind, string? Id = null);
