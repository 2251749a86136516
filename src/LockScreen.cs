/*
 * Fills the window while the app may not run, showing why and offering to buy, activate a key or
 * export settings. Render rewrites the text from Licensing.Status whenever the main window applies
 * a locked state. Activate sends the typed key to the licensing client and passes the returned
 * status to Licensing.Set, whose Changed event lets the main window swap the real interface back
 * in. Say writes the single note line shared by activation, export and Render.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Fader.Ui;
using Mint.Client;

namespace Fader;

/// <summary>Shown in place of the whole interface while the licence does not allow the app to run.</summary>
public sealed class LockScreen : Grid
{
    readonly TextBlock _head = Kit.T("", 24, null, true);
    readonly TextBlock _text = Kit.T("", 13, Kit.Dim, false, true);
    readonly TextBlock _released = Kit.T("", 12, Kit.Dim);
    readonly TextBlock _note = Kit.T("", 12, Kit.Bad, false, true);
    readonly TextBox _key = new()
    {
        Width = 330,
        Height = 32,
        FontSize = 12,
        Padding = new Thickness(8, 0, 8, 0),
        VerticalContentAlignment = VerticalAlignment.Center,
        Background = Kit.Panel,
        Foreground = Kit.Fg,
        BorderBrush = Kit.Line
    };
    readonly Button _enter;
    readonly Button _buy;
    /// <summary>
    /// Set while an activation awaits the client, so repeated clicks or Enter presses do not start
    /// another one.
    /// </summary>
    bool _busy;

    public Button ExportButton { get; }
    public Button BuyButton => _buy;
    public Button EnterButton => _enter;
    public string Released { get; set; } = "";

    /// <summary>Rewrites the heading, text, date row and note line from the current licence state.</summary>
    public void Render()
    {
        var status = Licensing.Status;
        // Trial as well as Expired gets the trial-ended text here.
        var ended = status.State is LicenceState.Trial or LicenceState.Expired;
        _head.Text = ended ? "The trial has ended" : Licensing.ShortLabel(status);
        _text.Text = ended
            ? $"{Branding.Name} was free to try for {Licensing.TrialDays} days. It has now stopped: its shortcuts have been given back to Windows, and device switching, per-app control, profiles, automatic rules, volume lock and push to talk are off until a licence key is entered."
              + (status.Message.Contains("clock") ? "\n\n" + status.Message : "")
            : status.Message + " " + Branding.Name + " has stopped until this is sorted out.";
        _released.Text = Released;
        _released.Visibility = Released == "" ? Visibility.Collapsed : Visibility.Visible;
        // Render never clears the note, so a message from Say stays visible across re-renders; the
        // note is only hidden when it is already empty.
        if (_note.Text == "") _note.Visibility = Visibility.Collapsed;
    }

    public LockScreen(MainWindow window)
    {
        Background = Kit.Bg;
        ExportButton = new Button { Content = "Export settings…", Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 12, 0, 0) };
        StyleControls.Button(ExportButton);

        // The returned text becomes the note; a cancelled save returns "", which hides it.
        ExportButton.Click += (_, _) => Say(window.ExportAll(), Kit.Good);

        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 26, 0, 0) };
        keyRow.Children.Add(_key);
        _enter = new Button { Content = "Activate", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(10, 0, 0, 0), FontWeight = FontWeights.SemiBold };
        StyleControls.Button(_enter);
        _enter.Click += async (_, _) => await Activate();
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        keyRow.Children.Add(_enter);

        _buy = new Button { Content = "Buy a licence", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(12, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, FontWeight = FontWeights.SemiBold };
        StyleControls.Button(_buy);
        _buy.Click += (_, _) => Kit.Open(Licensing.StoreUrl);

        var stack = new StackPanel
        {
            Width = 480,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -40, 0, 0)
        };
        stack.Children.Add(_head);
        stack.Children.Add(_text);
        stack.Children.Add(_released);
        stack.Children.Add(_buy);
        stack.Children.Add(keyRow);
        stack.Children.Add(_note);
        stack.Children.Add(ExportButton);
        ((FrameworkElement)stack.Children[0]).Margin = new Thickness(0, 0, 0, 16);
        // Only the text lines are centred; buttons and the key row keep their own alignment.
        foreach (UIElement child in stack.Children)
            if (child is TextBlock tb) tb.TextAlignment = TextAlignment.Center;
        Children.Add(stack);
    }

    async System.Threading.Tasks.Task Activate()
    {
        // The check sits before any await, so a second Enter press or click returns here while the
        // first is still running.
        if (_busy) return;
        var key = _key.Text.Trim();
        if (key == "") { Say("Type or paste the licence key from your purchase email first."); return; }
        _busy = true;
        Say("Checking the key…", Kit.Dim);
        try
        {
            var r = await Licensing.Client.ActivateAsync(key);
            // A key that worked is cleared and the note hidden; after a failure the key stays in
            // the box so it can be corrected.
            if (r.Success) _key.Clear();
            Say(r.Success ? "" : r.Message);
            // The returned status is applied on success and failure alike, and the Changed event
            // it raises either unlocks the window or renders this screen again.
            Licensing.Set(r.Status);
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, while the note shows only its message.
            Core.Log.Write("Licence action: " + ex);
            Say("Something went wrong: " + ex.Message);
        }
        finally { _busy = false; }
    }

    void Say(string text, Brush color = null)
    {
        _note.Text = text;
        // Without a colour the note is drawn as an error.
        _note.Foreground = color ?? Kit.Bad;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
}
