/*
 * Builds and shows themed WinUI content dialogs for simple messages, yes/no confirmations and
 * single-line text prompts. Create makes the base dialog with the current light or dark theme and
 * the app's dialog style, and the content helpers add the app's brushes and text style. Each Show,
 * Confirm or Prompt method sets a per-dialog minimum width, fills in the content, then awaits
 * ShowAsync and turns the result into its return value.
 */
using System.Threading.Tasks;
using CustomQuickChats.Utilities;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CustomQuickChats.WinUI.Views;

internal static class WinUiDialogHelper
{
    private const int MessageDialogOkButtonWidth = 110;
    private const double MessageDialogDefaultMinWidth = 400;
    private const double MessageDialogWideMinWidth = 520;

    /// <summary>
    /// Read from AppTheme.UseDarkTheme on each access, so a dialog built after the setting changes
    /// picks up the new theme.
    /// </summary>
    public static ElementTheme CurrentTheme =>
        AppTheme.UseDarkTheme ? ElementTheme.Dark : ElementTheme.Light;

    public static ContentDialog Create(XamlRoot xamlRoot, string title)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            XamlRoot = xamlRoot,
            RequestedTheme = CurrentTheme
        };

        // TryGetValue plus the type check leaves the platform's default dialog style in place when
        // the resource is missing or is not a Style.
        if (Application.Current.Resources.TryGetValue("DefaultContentDialogStyle", out var dialogStyle) &&
            dialogStyle is Style style)
        {
            dialog.Style = style;
        }

        return dialog;
    }

    /// <summary>
    /// The indexer lookup for CqcBodyTextStyle needs that resource to exist in the application
    /// resources.
    /// </summary>
    public static TextBlock CreateMessageContent(string message)
    {
        return new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.WrapWholeWords,
            Style = (Style)Application.Current.Resources["CqcBodyTextStyle"]
        };
    }

    public static TextBox CreateTextInput(string placeholderText, string text = "")
    {
        var input = new TextBox
        {
            PlaceholderText = placeholderText,
            Text = text,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ApplyInputTheme(input);
        return input;
    }

    /// <summary>
    /// Re-themes a dialog that already exists. Only the dialog and its direct Content element are
    /// updated, not any deeper children.
    /// </summary>
    public static void ApplyTheme(ContentDialog dialog)
    {
        dialog.RequestedTheme = CurrentTheme;
        if (dialog.Content is FrameworkElement root)
        {
            ApplyThemeToContent(root);
        }
    }

    private static void ApplyThemeToContent(FrameworkElement contentRoot)
    {
        contentRoot.RequestedTheme = CurrentTheme;

        if (contentRoot is TextBox textBox)
        {
            ApplyInputTheme(textBox);
            return;
        }

        // Only an unstyled TextBlock gets the body style, so a style set by the caller is kept.
        if (contentRoot is TextBlock textBlock &&
            textBlock.Style is null)
        {
            textBlock.Style = (Style)Application.Current.Resources["CqcBodyTextStyle"];
        }
    }

    private static void ApplyInputTheme(TextBox textBox)
    {
        textBox.RequestedTheme = CurrentTheme;
        textBox.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcInputBackgroundBrush"];
        textBox.Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcTextPrimaryBrush"];
        textBox.BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcBorderBrush"];
    }

    private static void ApplyDialogMinWidth(ContentDialog dialog, double minWidth)
    {
        // Writing ContentDialogMinWidth into the dialog's own Resources overrides the theme value
        // for this dialog only.
        dialog.Resources["ContentDialogMinWidth"] = minWidth;
    }

    private static Button CreateCenteredOkButton(ContentDialog dialog)
    {
        // Width, MinWidth and MaxWidth all equal 110, which pins the button to that width.
        var button = new Button
        {
            Content = "OK",
            Width = MessageDialogOkButtonWidth,
            MinWidth = MessageDialogOkButtonWidth,
            MaxWidth = MessageDialogOkButtonWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 4)
        };
        // The dialog sets no built-in button text, so this click handler is what closes it.
        button.Click += (_, _) => dialog.Hide();
        return button;
    }

    public static async Task ShowMessageAsync(XamlRoot? root, string message, string title, bool preferSingleLine = false)
    {
        // The title is passed as empty because it is drawn inside the content instead, centered
        // above the message.
        var dialog = Create(root, string.Empty);
        // preferSingleLine widens the minimum from 400 to 520 and turns off wrapping, so short
        // messages stay on one line.
        ApplyDialogMinWidth(dialog, preferSingleLine ? MessageDialogWideMinWidth : MessageDialogDefaultMinWidth);
        var messageBlock = CreateMessageContent(message);
        messageBlock.TextAlignment = TextAlignment.Center;
        messageBlock.HorizontalAlignment = HorizontalAlignment.Center;
        if (preferSingleLine)
        {
            messageBlock.TextWrapping = TextWrapping.NoWrap;
        }

        dialog.Content = new StackPanel
        {
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                WinUiPageHelper.Centered(WinUiPageHelper.SectionTitle(title)),
                messageBlock,
                CreateCenteredOkButton(dialog)
            }
        };
        await dialog.ShowAsync();
    }

    public static async Task<bool> ConfirmAsync(
        XamlRoot root,
        string title,
        string message,
        string primaryText,
        string closeText = "Cancel",
        ContentDialogButton defaultButton = ContentDialogButton.Close,
        bool centerMessage = false)
    {
        // When centerMessage is set, the title moves into the content as a centered heading, the
        // same layout ShowMessageAsync uses.
        var dialog = Create(root, centerMessage ? string.Empty : title);
        ApplyDialogMinWidth(dialog, MessageDialogDefaultMinWidth);
        var messageBlock = CreateMessageContent(message);
        if (centerMessage)
        {
            messageBlock.TextAlignment = TextAlignment.Center;
            messageBlock.HorizontalAlignment = HorizontalAlignment.Center;
            dialog.Content = new StackPanel
            {
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children =
                {
                    WinUiPageHelper.Centered(WinUiPageHelper.SectionTitle(title)),
                    messageBlock
                }
            };
        }
        else
        {
            dialog.Content = messageBlock;
        }
        dialog.PrimaryButtonText = primaryText;
        dialog.CloseButtonText = closeText;
        dialog.DefaultButton = defaultButton;
        // Only the primary button gives true. The close button and any other dismissal give false.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    public static async Task<string?> PromptTextAsync(
        XamlRoot root,
        string title,
        string primaryButtonText,
        string closeButtonText = "Cancel",
        string defaultText = "",
        string placeholderText = "")
    {
        var input = CreateTextInput(placeholderText, defaultText);
        var dialog = Create(root, title);
        ApplyDialogMinWidth(dialog, MessageDialogDefaultMinWidth);
        dialog.Content = input;
        dialog.PrimaryButtonText = primaryButtonText;
        dialog.CloseButtonText = closeButtonText;
        var result = await dialog.ShowAsync();
        // Any result other than Primary, including the close button, returns null.
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }

        // Leading and trailing spaces are trimmed, so "  name " becomes "name". Text made only of
        // whitespace becomes empty and returns null, the same result as cancelling.
        var trimmed = (input.Text ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
    }
}
