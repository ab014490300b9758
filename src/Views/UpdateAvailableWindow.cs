/*
 * Opens the update prompt in its own window. Without release info it shows a small fixed-size
 * message page instead. Otherwise it builds UpdateAvailablePage, closes the window when the page
 * raises RequestClose, uses a beta title for beta releases, and auto-fits to the content.
 */
using CustomQuickChats.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using System;

namespace CustomQuickChats.WinUI.Views;

public sealed class UpdateAvailableWindow : AppWindowBase
{
    public UpdateAvailableWindow(AppCoordinator coordinator, UpdatePromptRequest request)
        : base("Custom Quick Chats - Update Available")
    {
        // This check keeps the page constructor, which throws on a null request or missing
        // release, from being reached.
        if (request?.CheckResult.Release == null)
        {
            SetContentAndAutoFit(new Microsoft.UI.Xaml.Controls.Page
            {
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CqcBackgroundBrush"],
                Content = WinUiPageHelper.Centered(WinUiPageHelper.Body("No update information available."))
            }, new WinUiAutoFitOptions
            {
                InitialClientWidth = 420,
                InitialClientHeight = 180,
                UseContentMeasure = false,
                MinWidth = 320,
                MaxHeight = 400
            });
            return;
        }

        var page = new UpdateAvailablePage(coordinator, request);
        page.RequestClose += (_, _) => Close();
        // Same case-insensitive channel test as the page; the beta layout holds an extra info card
        // and gets an 860 height cap instead of 720.
        var isBetaRelease = string.Equals(request.CheckResult.Release.Channel, "beta", StringComparison.OrdinalIgnoreCase);
        if (isBetaRelease)
        {
            Title = "Custom Quick Chats - Beta Update Available";
        }

        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 620,
            MinWidth = 520,
            MaxWidth = 1600,
            MaxHeight = isBetaRelease ? 860 : 720,
            ResizeMinWidth = 420,
            ResizeMinHeight = 320,
            CenterOffsetX = request.PreviewCenterOffsetX,
            CenterOffsetY = request.PreviewCenterOffsetY
        });
    }
}
