/*
 * Switches the app between dark and light palettes while it runs. Apply records the choice in
 * AppTheme, swaps the Fluent theme dictionary in the application resources, then walks the keeper
 * window's visual tree and asks the window registry to re-theme the open windows. The walk sets
 * RequestedTheme and re-reads brushes and styles by key, because a brush or style assigned once
 * from resources keeps pointing at the old object after a dictionary swap. Elements opt in through
 * Tag markers such as "CqcThemedCard" or "brush:Key". The dictionary must be swapped before any
 * walk so the key lookups find the new theme's resources.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using CustomQuickChats.Utilities;
using CustomQuickChats.WinUI.Views;

namespace CustomQuickChats.WinUI.Services;

public static class WinUiThemeService
{
    private static readonly Uri DarkThemeUri = new Uri("ms-appx:///Theme/FluentDark.xaml");
    private static readonly Uri LightThemeUri = new Uri("ms-appx:///Theme/FluentLight.xaml");

    /// <summary>
    /// Ends in the same state as calling Apply directly, since Apply also sets
    /// AppTheme.UseDarkTheme.
    /// </summary>
    public static void ApplyFromSettings(bool useDarkTheme)
    {
        AppTheme.UseDarkTheme = useDarkTheme;
        Apply(useDarkTheme);
    }

    public static void Apply(bool useDarkTheme)
    {
        AppTheme.UseDarkTheme = useDarkTheme;
        // This must run before the tree walks below, because RefreshElementResources reads
        // Application.Current.Resources by key and would otherwise pick up the previous theme's
        // brushes.
        ReplaceThemeDictionary(useDarkTheme);

        // When there is no keeper window, or its content is not a FrameworkElement, this step is
        // skipped.
        if (App.Keeper?.Content is FrameworkElement keeperRoot)
        {
            ApplyToElement(keeperRoot, useDarkTheme);
        }

        // If the window registry has not been created, the null-conditional call does nothing.
        App.Windows?.ApplyThemeToAllWindows(useDarkTheme);
    }

    /// <summary>
    /// The matching dictionary is replaced at its own index, so its lookup precedence among the
    /// merged dictionaries stays the same. Only the first match is replaced, and the method returns
    /// after it. For example, with merged = [Controls, FluentLight.xaml] and dark selected, index 1
    /// becomes FluentDark and nothing is appended. When no match exists, the target dictionary is
    /// added at the end.
    /// </summary>
    private static void ReplaceThemeDictionary(bool useDarkTheme)
    {
        var merged = Application.Current.Resources.MergedDictionaries;
        var targetUri = useDarkTheme ? DarkThemeUri : LightThemeUri;

        for (int i = 0; i < merged.Count; i++)
        {
            // Inline dictionaries with no Source map to an empty string, which never matches.
            var source = merged[i].Source?.OriginalString ?? string.Empty;
            if (source.Contains("FluentDark.xaml", StringComparison.OrdinalIgnoreCase) ||
                source.Contains("FluentLight.xaml", StringComparison.OrdinalIgnoreCase))
            {
                merged[i] = new ResourceDictionary { Source = targetUri };
                return;
            }
        }

        merged.Add(new ResourceDictionary { Source = targetUri });
    }

    public static void ApplyToElement(FrameworkElement element, bool useDarkTheme)
    {
        element.RequestedTheme = useDarkTheme ? ElementTheme.Dark : ElementTheme.Light;
        RefreshThemedResourceReferences(element);
    }

    /// <summary>
    /// Page/card/shell chrome uses explicit CqcBackground, CqcSurface, etc. (see WinUiPageHelper).
    /// Use <c>Tag="CqcReadOnlyDisplay"</c> only for non-editable fields so theme refresh skips them.
    /// </summary>
    public static void RefreshThemedResourceReferences(FrameworkElement root)
    {
        // The walk is depth-first, with each parent visited before its children.
        WalkElementTree(root, RefreshElementResources);
    }

    private static void WalkElementTree(FrameworkElement element, Action<FrameworkElement> action)
    {
        action(element);

        int childCount;
        // If the child count cannot be read, the children are skipped, but the element itself has
        // already been refreshed.
        try
        {
            childCount = VisualTreeHelper.GetChildrenCount(element);
        }
        catch
        {
            return;
        }

        for (int i = 0; i < childCount; i++)
        {
            DependencyObject child;
            try
            {
                child = VisualTreeHelper.GetChild(element, i);
            }
            catch
            {
                // A child that cannot be fetched is skipped, and its siblings are still visited.
                continue;
            }

            // Children that are not FrameworkElements are not descended into, so their subtrees
            // are never refreshed.
            if (child is FrameworkElement fe)
            {
                WalkElementTree(fe, action);
            }
        }
    }

    /// <summary>
    /// Each check is an independent type test plus a Tag comparison. An element with no recognised
    /// Tag only picks up its type's defaults: Page background, or TextBox colours.
    /// </summary>
    private static void RefreshElementResources(FrameworkElement element)
    {
        if (element is Page page)
        {
            page.Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"];
        }

        if (element is ListView presetList && object.Equals(presetList.Tag, "CqcPresetList"))
        {
            presetList.Background = (Brush)Application.Current.Resources["CqcSurfaceBrush"];
            presetList.ItemContainerStyle = (Style)Application.Current.Resources["CqcPresetListItemStyle"];
            presetList.ItemTemplate = (DataTemplate)Application.Current.Resources["CqcPresetListItemDataTemplate"];
        }

        if (element is Border border)
        {
            if (object.Equals(border.Tag, "CqcThemedCard"))
            {
                ApplyThemedCardBorder(border);
            }
            else if (object.Equals(border.Tag, "CqcInfoBanner"))
            {
                ApplyInfoBannerBorder(border);
            }
            else if (object.Equals(border.Tag, "CqcWarningBanner"))
            {
                ApplyWarningBannerBorder(border);
            }
            else if (object.Equals(border.Tag, "CqcImportantNoticeBanner"))
            {
                ApplyImportantNoticeBannerBorder(border);
            }
            else if (object.Equals(border.Tag, "CqcTableSurface"))
            {
                border.Background = (Brush)Application.Current.Resources["CqcSurfaceBrush"];
                border.BorderBrush = (Brush)Application.Current.Resources["CqcBorderBrush"];
            }
            else if (object.Equals(border.Tag, "CqcTableCellBorder"))
            {
                border.BorderBrush = (Brush)Application.Current.Resources["CqcBorderBrush"];
            }
        }

        if (element is TextBox textBox)
        {
            // Read-only display boxes keep their current look, because the early return skips all
            // TextBox restyling.
            if (object.Equals(textBox.Tag, "CqcReadOnlyDisplay"))
            {
                return;
            }

            textBox.Background = (Brush)Application.Current.Resources["CqcInputBackgroundBrush"];
            textBox.Foreground = (Brush)Application.Current.Resources["CqcTextPrimaryBrush"];
            textBox.BorderBrush = (Brush)Application.Current.Resources["CqcBorderBrush"];
            if (object.Equals(textBox.Tag, "CqcFormInput"))
            {
                // The box's current AcceptsReturn value is passed through to the form-input
                // helper.
                WinUiPageHelper.ApplyFormInputStyle(textBox, textBox.AcceptsReturn);
            }
            else if (object.Equals(textBox.Tag, "CqcBindingField"))
            {
                textBox.Style = (Style)Application.Current.Resources["CqcBindingValueTextBoxStyle"];
            }
            else
            {
                try
                {
                    WinUiPageHelper.ApplyTextBoxStandards(textBox);
                }
                catch
                {
                    // Theme helper is optional; explicit colors above are sufficient.
                }
            }
        }

        if (element is Button button && object.Equals(button.Tag, "CqcPrimaryButton"))
        {
            button.Style = (Style)Application.Current.Resources["CqcPrimaryButtonStyle"];
        }

        if (element is TextBlock text)
        {
            // The Tag takes the form "style:Key" or "brush:Key". For example,
            // "brush:CqcTextPrimaryBrush" yields the key "CqcTextPrimaryBrush", which becomes the
            // Foreground. The prefix check is ordinal, so "Brush:" is ignored, and a Tag that is
            // not a string is skipped.
            var tag = text.Tag as string;
            if (tag != null)
            {
                if (tag.StartsWith("style:", StringComparison.Ordinal))
                {
                    var key = tag.Substring("style:".Length);
                    text.Style = (Style)Application.Current.Resources[key];
                }
                else if (tag.StartsWith("brush:", StringComparison.Ordinal))
                {
                    var key = tag.Substring("brush:".Length);
                    text.Foreground = (Brush)Application.Current.Resources[key];
                }
            }
        }
    }

    private static void ApplyThemedCardBorder(Border border)
    {
        // Local values are cleared, the card style is applied, and then both brushes are set again
        // locally. As a result, the final background and border come from the newly loaded theme
        // and take precedence over the style's setters.
        border.ClearValue(Border.BackgroundProperty);
        border.ClearValue(Border.BorderBrushProperty);

        border.Style = (Style)Application.Current.Resources["CqcCardBorderStyle"];
        border.Background = (Brush)Application.Current.Resources["CqcSurfaceBrush"];
        border.BorderBrush = (Brush)Application.Current.Resources["CqcBorderBrush"];
    }

    /// <summary>
    /// Banners change only their background and border brush; every other property is left as it
    /// was.
    /// </summary>
    private static void ApplyInfoBannerBorder(Border border)
    {
        border.Background = (Brush)Application.Current.Resources["CqcAccentSoftBrush"];
        border.BorderBrush = (Brush)Application.Current.Resources["CqcAccentBrush"];
    }

    private static void ApplyWarningBannerBorder(Border border)
    {
        border.Background = (Brush)Application.Current.Resources["CqcWarningSoftBrush"];
        border.BorderBrush = (Brush)Application.Current.Resources["CqcWarningBrush"];
    }

    private static void ApplyImportantNoticeBannerBorder(Border border)
    {
        border.Background = (Brush)Application.Current.Resources["CqcImportantSoftBrush"];
        border.BorderBrush = (Brush)Application.Current.Resources["CqcImportantBrush"];
    }
}
