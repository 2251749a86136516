using System.Text.Json.Serialization;

namespace Fader.Core
{
    // A key chord, stored as modifier bits plus a virtual key; Key 0 means no hotkey.
    public sealed class Hotkey
    {
        public int Mods { get; set; }
        public int Key { get; set; }

        /// <summary>
        /// Derived from Key, so it is left out of the saved JSON.
        /// </summary>
        [JsonIgnore] public bool Set => Key != 0;

        // A value copy: defaults are templates that must never be mutated by the user's configuration.
        public Hotkey Copy() => new() { Mods = Mods, Key = Key };
    }

    // User settings.
    public sealed class Settings
    {
        public string Theme { get; set; } = "system";
        /// <summary>
        /// Default of 2.
        /// </summary>
        public int Step { get; set; } = 2;
        public bool SplitCalls { get; set; } = false;
        public bool PushToTalk { get; set; } = false;
        public bool RestoreVolumes { get; set; } = true;
        public bool RememberApps { get; set; } = true;
        public bool FallBack { get; set; } = true;
        public bool ShowOsd { get; set; } = true;           // show the on-screen notice on changes

        // Action name -> key chord.
        public Dictionary<string, Hotkey> Keys { get; set; } = new();

        // Set once the first run has turned start-with-Windows on.
        public bool AutostartAsked { get; set; } = false;

        public Hotkey Key(string action)
        {
            // An action missing from the map gets its default stored in place, so the returned
            // object is the one that gets saved.
            if (!Keys.TryGetValue(action, out var k)) Keys[action] = k = Actions.Default(action);
            return k;
        }

        public List<string> MutedByFader { get; set; } = new();

        public List<string> AppsMutedByFader { get; set; } = new();

        public bool Seeded { get; set; } = false;
    }
}
