/*
 * Builds the settings screen from the current configuration and audio policy each time it renders,
 * and writes each change straight back through E.Cfg and E.Data.SaveSettings. Theme and
 * call-splitting changes also tell App to re-apply them at once. Two read-only tables show what
 * the audio engine allows and where data lives. Export and import report their results in one
 * shared status line, and an import reloads the engine and re-applies hotkeys and rules before
 * reporting counts.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Fader.Audio;
using Fader.Core;

namespace Fader.Ui;

/// <summary>Theme, switching behaviour, start-up, backup and a read-only view of what the audio engine allows.</summary>
public sealed class SettingsPage : LivePage
{
    /// <summary>
    /// One status line shared by export and import, so the latest result replaces the previous
    /// message.
    /// </summary>
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, true);

    public override string Title => "Settings";

    protected override void Render()
    {
        // Any stored value other than "light" or "dark" (including null) selects pill 0, "Follow
        // Windows".
        int theme = E.Cfg.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        StackPanel appearance = Kit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) }, theme, v =>
        {
            // The setting is saved before App.ThemeSetting runs, so the theme is applied from the
            // value just stored.
            E.Cfg.Theme = v switch { 1 => "light", 2 => "dark", _ => "system" };
            E.Data.SaveSettings();
            App.ThemeSetting();
        });
        CheckBox startup = Tick("Start Fader when I sign in to Windows", Autostart.On(), Autostart.Set);

        PolicyStatus policy = E.Audio.Policy;
        var engine = new Table(new (string, double, bool)[] { ("", 1, false), ("", 3, false) });
        engine.SetRows(
            [
                ["Windows build", policy.Windows],
                ["Devices, volumes, meters, per-app volumes", "Windows' documented Core Audio interfaces. Always available."],
                ["Changing the default device", (policy.CanSetDefault ? "On. " : "OFF. ") + policy.DefaultNote],
                ["Sending an app to its own device", (policy.CanRoute ? "On. " : "OFF. ") + policy.RouteNote],
            ],
            (r, c) => c == 0 ? Kit.Dim
                : (r == 2 && !policy.CanSetDefault) || (r == 3 && !policy.CanRoute) ? Kit.Watch
                : Kit.Fg,
            "Nothing to show yet.", null, true);

        var install = new Table(new (string, double, bool)[] { ("", 1, false), ("", 3, false) });
        install.SetRows(
            [
                ["Version", Licensing.Version],
                ["Licence", Licensing.ShortLabel(Licensing.Status)],
                ["Profiles and settings", Paths.DbFile],
                ["Privacy", "Fader never records or listens to audio. The level meters show a loudness number Windows already computes. \"Check level\" on a microphone opens it for 12 seconds so Windows measures it; its audio is never read."],
                ["Network use", "Only the Mintmark store, to check the licence and look for a new version."],
                ["Drivers", "None. Fader installs no audio driver and no virtual device; it only controls what Windows already has."],
            ],
            (_, c) => c == 0 ? Kit.Dim : Kit.Fg,
            "Nothing to show yet.", null, true);

        Content = Kit.Stack(14,
            Kit.Titled("Appearance", appearance),
            Kit.Titled("Switching", Kit.Stack(8,
                Tick("Choose the device for calls separately from the default device", E.Cfg.SplitCalls, v =>
                {
                    // The refresh after saving lets the flyout add or remove the per-device phone
                    // button at once.
                    E.Cfg.SplitCalls = v;
                    E.Data.SaveSettings();
                    App.Refresh();
                }),
                Kit.T("Off: switching device moves everything, calls included. On: a phone button appears beside each device in the flyout to pick the one call apps use, and profiles can set it.", 12, Kit.Faint, false, true),
                Tick("Show a confirmation on screen for every switch, volume step and automatic change", E.Cfg.ShowOsd, v =>
                {
                    E.Cfg.ShowOsd = v;
                    E.Data.SaveSettings();
                }))),
            Kit.Titled("Start-up", Kit.Stack(8, startup,
                Kit.T("Fader waits in the notification area. It needs no administrator rights and uses no Windows service.", 12, Kit.Faint, false, true))),
            Kit.Titled("Back up and move", Kit.Stack(10,
                Kit.Bar(Kit.Inline(
                    Kit.Btn("Export my profiles", () => Kit.Say(_note, App.Window.ExportAll(null), false), true),
                    Kit.Btn("Import…", Import, true)), _note),
                Kit.T("The export holds profiles, rules, device names and order, remembered apps and shortcuts. Importing replaces what is here. Devices are matched by Windows' identity for them, so on another PC the names apply only to the same devices.", 12, Kit.Faint, false, true))),
            Kit.Titled("Audio engine on this PC", engine),
            Kit.Titled("About this installation", install));
    }

    void Import()
    {
        // A null path means the open dialog was cancelled, so nothing is touched.
        string path = Kit.AskOpen(Branding.Name + " export", "json");
        if (path == null) return;
        try
        {
            // Confirmation comes before the file is read, so cancelling leaves current data and
            // the file untouched.
            if (MessageBox.Show(Window.GetWindow(this),
                    "Replace the profiles, rules, device names and remembered apps here with the ones in this file?",
                    Branding.Name, MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                return;
            // A null result means the text was not recognised as an export, and nothing is
            // reloaded.
            Backup backup = E.Data.Import(File.ReadAllText(path));
            if (backup == null)
            {
                Kit.Say(_note, "That file is not a Fader export.", true);
                return;
            }
            // The engine reloads first, so hotkeys and rules are re-applied from the imported data
            // rather than the old set.
            E.Reload();
            App.ApplyHotkeys();
            App.RulesChanged();
            Kit.Say(_note, $"Imported {backup.Profiles.Count} profiles and {backup.Rules.Count} rules.", false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Kit.Say(_note, "Could not read the file: " + e.Message, true);
        }
    }
}
