using System.Diagnostics;
using Microsoft.UI.Xaml.Controls;

namespace CustomQuickChats.WinUI.Views;

internal static class WinUiPageLayoutGuard
{
    /// <summary>
    /// Debug check that each required label is carried by a Button somewhere in the page's content
    /// (walked through panels, borders and content controls; the page need not be loaded).
    /// </summary>
    public static void VerifyFooterButtons(Page page, params string[] requiredButtonLabels)
    {
        var labels = new HashSet<string>(StringComparer.Ordinal);
        CollectButtonLabels(page.Content, labels);

        foreach (var required in requiredButtonLabels)
        {
            if (!labels.Contains(required))
            {
                Debug.Fail($"{page.GetType().Name}: no Button labelled \"{required}\".");
            }
        }
    }

    private static void CollectButtonLabels(object? node, HashSet<string> labels)
    {
        switch (node)
        {
            case Button button:
                var label = button.Content as string ?? (button.Content as TextBlock)?.Text;
                if (label is not null)
                {
                    labels.Add(label);
                }

                CollectButtonLabels(button.Content, labels);
                break;
            case Panel panel:
                foreach (var child in panel.Children)
                {
                    CollectButtonLabels(child, labels);
                }

                break;
            case Border border:
                CollectButtonLabels(border.Child, labels);
                break;
            case ContentControl contentControl:
                // ScrollViewer is a ContentControl too.
                CollectButtonLabels(contentControl.Content, labels);
                break;
        }
    }
}
