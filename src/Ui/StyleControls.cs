using System.Windows;
using System.Windows.Controls;

namespace Fader.Ui;

/// <summary>Gives controls built outside the pages, such as the lock screen's, the palette's look.</summary>
public static class StyleControls
{
    // The "Ghost" template draws hover and press from the palette; a filled background marks these
    // as the screen's real buttons.
    public static void Button(Button b)
    {
        b.Style = (Style)Application.Current.FindResource("Ghost");
        b.Background = Kit.Panel2;
    }
}
