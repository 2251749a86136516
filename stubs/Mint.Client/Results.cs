// Stand-in for the maker's licensing client, which cannot be had here: results and errors of
// the server calls, with only the members Fader reads.
namespace Mint.Client;

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

public sealed record RefreshResult(CheckOutcome Outcome, LicenceStatus Status);

public sealed record UpdateInfo(string Version, long Size, string Notes);

/// <summary>Update is null when there is nothing to install; Entitled false means a newer version
/// exists but the licence's update period has ended.</summary>
public sealed record UpdateCheckResult(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

/// <summary>A download whose signature or hash did not match.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The licence or update server did not answer.</summary>
public sealed class MintUnreachableException(string message) : Exception(message);
