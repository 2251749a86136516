// Stand-in for the maker's licensing client, which cannot be had here: the licence state types,
// shaped only by what Fader reads from them.
namespace Mint.Client;

public enum LicenceState { Trial, Licensed, Expired, Revoked, Grace, UpdateRequired }

public enum CheckOutcome { Verified, Offline, Rejected }

/// <summary>What the client says about the right to run. Init-only extras, so Fader's guard can
/// copy a status with a new state via an object initializer.</summary>
public sealed record LicenceStatus(LicenceState State, string Message)
{
    public int TrialDaysLeft { get; init; }
    // Null here always: no licence can be obtained from this stand-in.
    public Licence? Licence { get; init; }
    public bool LicenceFileRejected { get; init; }
    // Grace still runs: the licence is only waiting for a server check.
    public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed or LicenceState.Grace;
}

/// <summary>An activated licence's limits; the page shows these as dates.</summary>
public sealed record Licence(DateTimeOffset UpdatesUntil, DateTimeOffset? OfflineUntil);
