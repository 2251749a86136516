namespace Fader.Audio;

/// <summary>
/// What this machine can actually do to audio, probed at startup
/// and shown in Setup rather than presumed. Nothing here is saved:
/// these answers belong to this machine and this boot.
/// </summary>
/// <param name="Refusal">Why routing is off when it is off – the
/// refusal Windows gave, verbatim, or "" when it is on or nothing
/// was tried. Shown exactly as given.</param>
public sealed record PolicyStatus(
    bool CanSetDefault,
    string DefaultNote,
    bool CanRoute,
    string RouteNote,
    string Windows,
    string Refusal = "");
