// Stand-in for the maker's licensing client, which cannot be had here: the trial is counted for
// real from a file in DataDirectory; there is no licence server, so no key is ever accepted and
// nothing ever answers Licensed.
using System.Diagnostics;
using System.Globalization;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    // The keys are accepted so the callers compile; with no server nothing is signed to check.
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    public string DataDirectory { get; init; } = "";
    public string? TrialRegistryKey { get; init; }
}

public sealed class MintClient(MintOptions options)
{
    const string Ended = "The trial has ended.";

    // Holds DateTimeOffset.UtcNow.ToString("O") of the first status request.
    string FirstRunFile => Path.Combine(options.DataDirectory, "first-run");

    public LicenceStatus GetStatus()
    {
        if (FirstRun() is not { } first) return new(LicenceState.Expired, Ended);
        // Whole days only; a first run dated in the future (clock wound back) earns no extra days.
        var used = Math.Max(0, (int)Math.Floor((DateTimeOffset.UtcNow - first).TotalDays));
        var left = options.TrialDays - used;
        return left <= 0
            ? new(LicenceState.Expired, Ended)
            : new(LicenceState.Trial, left == 1 ? "1 day of the trial left." : $"{left} days of the trial left.") { TrialDaysLeft = left };
    }

    /// <summary>The recorded first run, written now if there is none; null when the file holds
    /// something unreadable, which must end the trial rather than start a fresh one.</summary>
    DateTimeOffset? FirstRun()
    {
        Directory.CreateDirectory(options.DataDirectory);
        var now = DateTimeOffset.UtcNow;
        try
        {
            // CreateNew, so two processes starting together cannot both overwrite the date.
            using var w = new StreamWriter(new FileStream(FirstRunFile, FileMode.CreateNew, FileAccess.Write));
            w.Write(now.ToString("O", CultureInfo.InvariantCulture));
            return now;
        }
        catch (IOException) when (File.Exists(FirstRunFile)) { }
        var text = File.ReadAllText(FirstRunFile).Trim();
        return DateTimeOffset.TryParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t)
            ? t : null;
    }

    // No server is reachable from here, so every key is refused and the state stays as it was.
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false, "The licence server did not accept this key.", GetStatus()));

    public Task<RefreshResult> RefreshAsync(bool force) =>
        Task.FromResult(new RefreshResult(CheckOutcome.Offline, GetStatus()));

    // False means the server could not be reached, so nothing was deactivated.
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheckResult> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheckResult>(new MintUnreachableException("The update server could not be reached."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("The update server could not be reached."));

    // Really starts the file; update is unused because nothing downloaded here needs re-checking.
    public void LaunchInstaller(string path, UpdateInfo update, string arguments) =>
        Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false })?.Dispose();
}
