namespace Fader.Core;

/// <summary>The events a rule responds to.</summary>
public static class Triggers
{
    /// <summary>
    /// Stable names stored in saved rules; renaming one would stop them matching.
    /// </summary>
    public const string DeviceConnected = "device-connected";
    public const string DeviceDisconnected = "device-disconnected";
    public const string AppStarted = "app-started";
    public const string AppClosed = "app-closed";
    public const string Time = "time";
    public const string Lock = "lock";
}
