using Fader.Audio;

namespace Fader.Core;

public sealed partial class Engine
{
    /// <summary>The volume ceiling in force, or 0 for none.</summary>
    public int Cap => _cap;
}
