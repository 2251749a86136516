namespace Fader.Audio;

/// <summary>Playback (output) or record (input).</summary>
public enum Flow { Playback, Recording }

/// <summary>Which default a device is made: the general default or the default for calls.</summary>
public enum Role { Default, Calls }

/// <summary>What changed, telling a renderer where to look.</summary>
public enum AudioChange { Topology, DeviceVolume, Sessions, SessionVolume }
