/*
 * Shows the current licence status and lets the user activate a key, re-check or deactivate this
 * PC, open the store or management pages, and check for and install updates. Every action that
 * talks to the licence client runs through Busy, which lets only one run at a time, logs and
 * reports any exception in the note line, and always clears the flag. Actions pass the status they
 * get back to Licensing.Set. Render is subscribed to Licensing.Changed and also runs from the
 * constructor and Shown. Update state lives in Licensing.PendingUpdate, which CheckUpdate fills
 * and Install consumes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fader.Core;
using static Fader.Ui.Kit;

namespace Fader.Ui;

/// <summary>The licence page: activation, what a licence includes, and updates.</summary>
public sealed class LicencePage : PageBase
{
  /// <summary>
  /// _note holds the outcome of the last action on this page, while _state, _message and _detail
  /// are rebuilt by every Render.
  /// </summary>
  private readonly TextBlock _state = T("", 24, null, true), _message = T("", 13.5, null, false, true), _detail = T("", 12.5, Dim, false, true), _note = T("", 12.5, Dim, false, true);
  private readonly TextBox _key = new TextBox { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
  private readonly Button _activate = Btn("Activate"), _buy = Btn("Buy a licence"), _check = Btn("Check licence now"), _deactivate = Btn("Deactivate this PC"), _manage = Btn("Manage licence online");
  /// <summary>
  /// Render shows exactly one of these: the key entry panel when there is no licence, the owner
  /// buttons when there is one.
  /// </summary>
  private readonly StackPanel _keyPanel, _ownerPanel;
  private readonly TextBlock _updateText = T("", 13, null, false, true);
  private readonly Button _updateCheck = Btn("Check for updates"), _install = Btn("Download and install");
  /// <summary>
  /// Set only inside Busy; while it is set, further clicks and Enter presses are ignored without
  /// any message.
  /// </summary>
  private bool _busy;

  public override string Title => "Licence";

  private static Button Btn(string text) => new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };
  /// <summary>
  /// Vertically centres every child that is a FrameworkElement, so the text box and the buttons sit
  /// on one line.
  /// </summary>
  private static StackPanel Line(params UIElement[] kids)
  {
    var panel = new StackPanel { Orientation = Orientation.Horizontal };
    foreach (var child in kids)
    {
      if (child is FrameworkElement framework) framework.VerticalAlignment = VerticalAlignment.Center;
      panel.Children.Add(child);
    }
    return panel;
  }

  public LicencePage()
  {
    _key.Margin = new Thickness(0, 0, 10, 0);
    _keyPanel = Stack(12, T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Dim, false, true), Line(_key, _activate, _buy));
    _ownerPanel = Stack(0, Line(_check, _deactivate, _manage));
    _activate.Click += async (_, _) => await Activate();
    // Enter in the key box takes the same guarded path as the button, so it cannot start a second
    // activation while one is running.
    _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
    _buy.Click += (_, _) => Open(Licensing.StoreUrl);
    _manage.Click += (_, _) => Open(Licensing.ManageUrl);
    _check.Click += async (_, _) => await Check();
    _deactivate.Click += async (_, _) => await Deactivate();
    _updateCheck.Click += async (_, _) => await CheckUpdate();
    _install.Click += async (_, _) => await Install();
    // A one-column table whose colour callback returns Fg for every row.
    var table = new Table(("", 1.0, false));
    table.SetRows(new[]
      {
        new[] { "Fader keeps working after the 14-day trial: device switching, per-app volumes and devices, profiles, automatic rules and every shortcut" },
        new[] { "One PC, one payment, no subscription" },
        new[] { "Every version released in the following 12 months; the version you have keeps working after that" },
        new[] { "The profiles, rules and device names from the trial, carried straight on" }
      },
      (_, _) => Fg,
      "Nothing to show yet.");
    Content = Stack(14,
      Card(Stack(8, _state, _message, _detail)),
      Card(Stack(12, _keyPanel, _ownerPanel, _note)),
      Titled("What a licence includes", Stack(12,
        table,
        T("Fader is free to try for 14 days with every feature. After that it needs a licence: without one its shortcuts are given back to Windows, its rules stop, anything it had muted is unmuted, and it shows only a trial-ended screen. Your profiles stay on this PC, can still be exported from that screen, and are usable again once a key is entered.", 12, Faint, false, true))),
      Titled("Updates", Stack(12, _updateText, Line(_updateCheck, _install))));
    _updateText.Text = "You have version " + Licensing.Version + ".";
    // The install button stays hidden until ShowPendingUpdate finds an update.
    _install.Visibility = Visibility.Collapsed;
    // Status changes made outside this page also redraw it.
    Licensing.Changed += Render;
    Render();
  }

  public override void Shown()
  {
    // Clearing the note before Render lets Render hide it, so an old outcome does not linger after
    // returning to the page.
    _note.Text = "";
    Render();
    ShowPendingUpdate();
  }

  private void Render()
  {
    var status = Licensing.Status;
    _state.Text = Licensing.ShortLabel(status);
    // Licensed is Good, any other state that can still run (such as the trial) is Accent, and
    // everything else is Watch.
    _state.Foreground = status.State == Mint.Client.LicenceState.Licensed ? Good : status.CanRun ? Accent : Watch;
    // The default arm covers every state other than Trial, Expired and Licensed, adding that Fader
    // has stopped to the status message.
    _message.Text = status.State switch
    {
      Mint.Client.LicenceState.Trial => "Everything works during the trial. When it ends, Fader stops until a licence key is entered.",
      Mint.Client.LicenceState.Expired => "The trial has ended, so Fader has stopped. Enter a licence key to start it again. Your profiles are kept.",
      Mint.Client.LicenceState.Licensed => status.Message,
      _ => status.Message + " Fader has stopped until this is sorted out; your profiles and settings are kept."
    };
    var detail = new System.Collections.Generic.List<string>();
    if (status.Licence is { } licence)
    {
      detail.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
      // A null OfflineUntil is treated as no offline deadline at all.
      detail.Add(licence.OfflineUntil is { } off ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can." : "Works without reaching the licence server indefinitely.");
    }
    // The rejected-file sentence can appear even when there is no licence.
    if (status.LicenceFileRejected) detail.Add("A licence file on this PC was not genuine and was ignored.");
    _detail.Text = string.Join(" ", detail);
    // With no sentences the detail line is hidden rather than left blank.
    _detail.Visibility = detail.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    // Ownership is judged by whether a licence object is present, not by the state value.
    var owner = status.Licence is not null;
    _keyPanel.Visibility = owner ? Visibility.Collapsed : Visibility.Visible;
    _ownerPanel.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
    // Render never changes the note text, only whether it is visible.
    _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
  }

  /// <summary>
  /// Empty text hides the note; problem picks Bad instead of Good.
  /// </summary>
  private void Say(string text, bool problem = false)
  {
    _note.Text = text;
    _note.Foreground = problem ? Bad : Good;
    _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
  }

  private static void Open(string url)
  {
    try
    {
      // Shell execution hands the URL to the system's default handler; any failure is only logged,
      // with no message to the user.
      Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
    }
    catch (Exception e)
    {
      Fader.Core.Log.Write("Open link: " + e.Message);
    }
  }

  private async Task Busy(Func<Task> action)
  {
    // A call that arrives while another action runs returns at once and does nothing.
    if (_busy) return;
    _busy = true;
    try { await action(); }
    catch (Exception e)
    {
      Fader.Core.Log.Write("Licence action: " + e);
      Say("Something went wrong: " + e.Message, true);
    }
    finally { _busy = false; }
  }

  private Task Activate() => Busy(async () =>
  {
    var key = _key.Text.Trim();
    // An empty or all-space key is refused here, before the server is contacted.
    if (key == "") { Say("Enter your licence key first.", true); return; }
    Say("");
    var result = await Licensing.Client.ActivateAsync(key);
    // The key is cleared only on success, so a mistyped key stays in the box to be corrected; the
    // returned status is applied either way.
    if (result.Success) _key.Clear();
    Licensing.Set(result.Status);
    Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
  });

  private Task Check() => Busy(async () =>
  {
    var result = await Licensing.Client.RefreshAsync(true);
    Licensing.Set(result.Status);
    // Any outcome not listed here leaves the note as it was.
    switch (result.Outcome)
    {
      case Mint.Client.CheckOutcome.Verified:
        Say("Confirmed with the licence server just now.");
        break;
      case Mint.Client.CheckOutcome.Offline:
        Say("The licence server could not be reached, so nothing changed.", true);
        break;
      case Mint.Client.CheckOutcome.Rejected:
        Say(result.Status.Message, true);
        break;
    }
  });

  private Task Deactivate() => Busy(async () =>
  {
    // The confirmation runs inside Busy, so the flag stays set while the dialog is open.
    if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?", "Fader", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
    var ok = await Licensing.Client.DeactivateAsync();
    // The stored licence state is reloaded and republished whether or not the server was reached.
    Licensing.Reload();
    Licensing.Set(Licensing.Status);
    Say(ok ? "This PC is deactivated. The licence can now be used on another PC." : "The licence server could not be reached, so this PC is still activated.", !ok);
  });

  private void ShowPendingUpdate()
  {
    if (Licensing.PendingUpdate is not { } update) return;
    // Size is in bytes: 52428800 / 1048576 gives "50.0 MB". TrimEnd drops the trailing line break
    // when Notes is empty.
    _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
    _install.Visibility = Visibility.Visible;
  }

  private Task CheckUpdate() => Busy(async () =>
  {
    // Clearing the pending update first means a failed check leaves no stale install button
    // behind.
    _install.Visibility = Visibility.Collapsed;
    Licensing.PendingUpdate = null;
    try
    {
      var result = await Licensing.Client.CheckForUpdateAsync();
      Licensing.PendingUpdate = result.Update;
      if (result.Update is not null) { ShowPendingUpdate(); return; }
      // An update that exists but is outside the licence's update period comes back with no Update
      // and Entitled false.
      if (!result.Entitled) _updateText.Text = $"Version {result.LatestVersion} is out, but your licence's update period has ended. Renew at {result.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
      else _updateText.Text = "You have the latest version (" + Licensing.Version + ").";
    }
    catch (Mint.Client.UpdateVerificationException e) { _updateText.Text = e.Message; }
    catch (Mint.Client.MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
  });

  private Task Install() => Busy(async () =>
  {
    // Nothing to install unless a check has stored a pending update.
    if (Licensing.PendingUpdate is not { } update) return;
    try
    {
      // Progress reports a fraction: 0.42 shows as "42%". Progress<T> posts each report to the
      // context it was created on, the UI thread here.
      var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
      var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
      _updateText.Text = "Verified. Installing…";
      Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
      // The app quits once the installer has been launched.
      App.QuitForUpdate();
    }
    catch (Mint.Client.UpdateVerificationException e) { _updateText.Text = e.Message; }
    catch (Mint.Client.MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
    catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer was not allowed to start. Nothing was installed."; }
  });
}
