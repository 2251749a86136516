/*
 * Holds the app's licence settings and one cached licence status. The licensing client is built
 * from these constants on first use. Status reloads from the client at most once a minute, and Set
 * takes a status from elsewhere, such as an activation. Both pass it through Guard, which checks
 * it against marks in the current user's registry, and Set raises Changed so listeners can react.
 */
using System;
using System.Reflection;
using Fader.Core;
using Microsoft.Win32;
using Mint.Client;

namespace Fader;

public static class Licensing
{
    public const string LiveServer = "https://ralsatia.com";
    public const string Product = "fader";
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";
    public static readonly DateOnly ReleasedOn = new(2026, 10, 11);
    public const int TrialDays = 14;

    private const bool Dev = false;

    public const string ServerUrl = "https://ralsatia.com";
    public static string StoreUrl => ServerUrl + "/p/fader";
    public static string ManageUrl => ServerUrl + "/licence";

    public static string Version
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    static DateTimeOffset Clock() => DateTimeOffset.UtcNow;

    static string MarkKey => @"Software\Mint\" + Product;

    public static event Action Changed;
    public static UpdateInfo PendingUpdate { get; set; }

    static MintClient _client;
    /// <summary>
    /// Created on the first read and reused afterwards, so every caller shares one client.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = ServerUrl,
        Product = Product,
        AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Paths.LicenceDir,
        TrialRegistryKey = null
    });

    static LicenceStatus _status = new(LicenceState.Trial, "");
    // Far enough back that the first read always asks the client, even in the first minute after boot.
    static long _statusAt = -60_000;

    /// <summary>The current licence state, re-read at most once a minute.</summary>
    public static LicenceStatus Status
    {
        get
        {
            if (Environment.TickCount64 - _statusAt >= 60_000) Reload();
            return _status;
        }
    }
    public static bool Full => Status.CanRun;

    public static void Reload()
    {
        // The time is stored before the call, so a failing read is not retried for another minute,
        // and the previous status stays in place.
        _statusAt = Environment.TickCount64;
        try
        {
            Paths.EnsureDataDir();
            _status = Guard(Client.GetStatus());
        }
        catch (Exception ex)
        {
            Log.Write("Licence: " + ex.Message);
        }
    }

    public static void Set(LicenceStatus status)
    {
        // Restarting the minute here stops the next Status read from at once replacing this status
        // with a reload.
        _status = Guard(status);
        _statusAt = Environment.TickCount64;
        Changed?.Invoke();
    }

    /// <summary>Keeps the newest time seen and whether the trial has ever ended in the registry, so
    /// winding the clock back cannot bring a trial back or stretch it.</summary>
    static LicenceStatus Guard(LicenceStatus s)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(MarkKey);
            var now = Clock().ToUnixTimeSeconds();
            // A missing mark, or one that is not a QWord, counts as 0, so a first run never looks
            // like a clock set back.
            var seen = key.GetValue("Seen") is long l ? l : 0;
            // This is read before the write below, so the call that first sees Expired returns
            // that status unchanged; the mark only matters when a later status comes back as
            // Trial.
            var ended = key.GetValue("TrialEnded") != null;
            if (s.State == LicenceState.Expired && !ended) key.SetValue("TrialEnded", 1, RegistryValueKind.DWord);
            // A full day has to go back before the clock is distrusted, so a change of time zone
            // does not end the trial.
            if (now > seen) key.SetValue("Seen", now, RegistryValueKind.QWord);
            // Only a Trial status can be overridden; every other state passes straight through.
            if (s.State != LicenceState.Trial) return s;
            if (ended)
                return new LicenceStatus(LicenceState.Expired, "The trial has ended.") { LicenceFileRejected = s.LicenceFileRejected };
            // With Seen at 1,000,000 and now at 900,000 the gap is 100,000 seconds, more than
            // 86,400, so the trial ends; a one-hour gap passes.
            if (seen - now > 60 * 60 * 24) return new LicenceStatus(LicenceState.Expired,
                "The PC's clock is set earlier than the last time Fader ran, so the trial cannot continue. Correct the clock, or enter a licence key.")
                { LicenceFileRejected = s.LicenceFileRejected };
        }
        catch (Exception ex) { Log.Write("Licence marks: " + ex.Message); }
        // Registry failures are logged and the client's status is returned as it was.
        return s;
    }

    /// <summary>
    /// A TrialDaysLeft of 1 gives "Trial: 1 day left" and 5 gives "Trial: 5 days left"; unlisted
    /// states fall back to the enum name.
    /// </summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.Expired => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Grace => "Licence needs a check",
        LicenceState.UpdateRequired => "Version not covered",
        _ => s.State.ToString()
    };
}
