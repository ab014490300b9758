using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// The four chat directions (D-pad order used by the message grid) and their arrow glyphs.
/// </summary>
internal static class CqcDpadVisuals
{
    public static readonly string[] DirectionKeys = ["Up", "Left", "Right", "Down"];

    /// <summary>
    /// An arrow for the direction key (the key itself when it is not a direction), themed through its brush tag.
    /// </summary>
    public static TextBlock CreateDirectionGlyphText(string direction)
    {
        var glyph = direction switch
        {
            "Up" => "\u2191",
            "Left" => "\u2190",
            "Right" => "\u2192",
            "Down" => "\u2193",
            _ => direction
        };

        var text = new TextBlock
        {
            Text = glyph,
            FontSize = 15,
            Foreground = (Brush)Application.Current.Resources["CqcTextPrimaryBrush"],
            Tag = "brush:CqcTextPrimaryBrush",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        AutomationProperties.SetName(text, direction);
        return text;
    }
}
