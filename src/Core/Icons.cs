/*
 * Turns a device's chosen icon key, or failing that its form factor and flow, into a glyph string.
 * DeviceView and AppView wrap stored rows and live state for the UI. DeviceView gets its glyph
 * from Icons.For, preferring the live device's form factor over the stored one.
 */
using System.Collections.Generic;
using System.Linq;
using Fader.Audio;

namespace Fader.Core;

/// <summary>
/// Segoe MDL2 Assets codepoints.
/// </summary>
public static class Icons
{
    public const string
        Speakers = "\uE7F5",
        Headphones = "\uE7F6",
        Headset = "\uE95B",
        Mic = "\uE720",
        Monitor = "\uE7F4",
        Phone = "\uE717",
        Bluetooth = "\uE702",
        Music = "\uE8D6",
        Game = "\uE7FC",
        Usb = "\uE88E",
        Video = "\uE714",
        Volume = "\uE767",
        Mute = "\uE74F",
        Undo = "\uE7A7",
        Lock = "\uE72E",
        Clock = "\uE823",
        Profile = "\uE8FD",
        Warning = "\uE7BA",
        App = "\uE71D",
        Star = "\uE734",
        StarFull = "\uE735",
        Check = "\uE73E",
        Play = "\uE768",
        Up = "\uE70E",
        Down = "\uE70D",
        Delete = "\uE74D",
        Settings = "\uE713",
        Eye = "\uE890",
        Hide = "\uED1A",
        Devices = "\uE772",
        Keyboard = "\uE765",
        Rules = "\uE945",
        Key = "\uE8D7",
        Add = "\uE710";

    /// <summary>
    /// The first entry, with empty key and glyph, is Automatic. For treats an empty glyph as no
    /// choice, and an unknown key yields a default tuple with a null glyph, so both fall through to
    /// the form factor: key "" with form factor 3 gives Headphones. Unlisted form factors fall back
    /// to Mic for recording and Speakers otherwise.
    /// </summary>
    public static readonly (string Key, string Glyph, string Label)[] Choices =
    [
        ("", "", "Automatic"),
        ("speakers", Speakers, "Speakers"),
        ("headphones", Headphones, "Headphones"),
        ("headset", Headset, "Headset"),
        ("mic", Mic, "Microphone"),
        ("monitor", Monitor, "Monitor or TV"),
        ("phone", Phone, "Phone"),
        ("bluetooth", Bluetooth, "Bluetooth"),
        ("music", Music, "Music"),
        ("game", Game, "Games"),
        ("usb", Usb, "USB"),
        ("video", Video, "Webcam"),
    ];

    // The form factors are Windows' EndpointFormFactor values.
    public static string For(string key, int formFactor, Flow flow) =>
        Choices.FirstOrDefault(c => c.Key == key).Glyph is { Length: > 0 } chosen ? chosen :
        formFactor switch
        {
            3 => Headphones,
            5 => Headset,
            4 => Mic,
            6 => Phone,
            9 => Monitor,
            _ => flow == Flow.Recording ? Mic : Speakers,
        };
}

/// <summary>
/// One device as the UI wants it: what it is called, what it looks like, and
/// whether it is even there right now. A device that is not plugged in has
/// a row and no Live.
/// </summary>
public sealed class DeviceView
{
    /// <summary>
    /// The stored row, required even when the device is not connected.
    /// </summary>
    public required DeviceRow Row { get; init; }
    public AudioDevice? Live { get; init; }
    public bool IsDefault { get; init; }
    public bool IsCalls { get; init; }

    public bool Connected => Live != null;
    public string Name => Row.Label;
    /// <summary>
    /// The live form factor wins over the stored one, while the stored icon key still comes first.
    /// </summary>
    public string Glyph => Icons.For(Row.Icon, Live?.FormFactor ?? Row.FormFactor, Row.Flow);
    /// <summary>
    /// A disconnected device shows 0.
    /// </summary>
    public int Volume => Live != null ? Fmt.Pct(Live.Volume) : 0;
    /// <summary>
    /// A disconnected device reads as not muted.
    /// </summary>
    public bool Muted => Live?.Muted ?? false;
}

/// <summary>
/// An app as the UI shows it, with every value set once at creation.
/// </summary>
public sealed class AppView
{
    public required string Exe { get; init; }
    public required string Name { get; init; }
    public string Path { get; init; } = "";
    public string Output { get; init; } = "";
    public string Input { get; init; } = "";
    public int Volume { get; init; }
    public bool Muted { get; init; }
    public bool Active { get; init; }
    public bool Running { get; init; }
    public bool System { get; init; }
    public List<AppSession> Sessions { get; init; } = [];
}
