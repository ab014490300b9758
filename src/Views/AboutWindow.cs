/*
 * Builds a read-only About page. It shows the version label from the update service and a license
 * sentence made by LicenseActivationPage from LicenseStateService.Load(), placed in the shared
 * page shell with a Close footer. The page is then handed to the base class, which fits the window
 * and shows it.
 */
using CustomQuickChats.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// The app's name, version and license status.
/// </summary>
public sealed class AboutWindow : AppWindowBase
{
    public AboutWindow(AppCoordinator coordinator)
        : base("Custom Quick Chats - About")
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(WinUiPageHelper.SectionTitle("Custom Quick Chats"));
        body.Children.Add(WinUiPageHelper.Body($"Version {coordinator.AppUpdateService.CurrentVersionLabel}"));
        // The license state is read once, when the window is built; the text does not change while
        // the window stays open.
        body.Children.Add(WinUiPageHelper.Body(
            LicenseActivationPage.DescribeLicenseStatus(coordinator.LicenseStateService.Load())));

        var page = new Page
        {
            Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"],
            Content = WinUiPageHelper.BuildPageShell(
                WinUiPageHelper.BuildPageHeader(WinUiPageHelper.Title("About")),
                WinUiPageHelper.ThemedCard(body),
                WinUiPageHelper.BuildFooter(WinUiPageHelper.CloseButton(Close)))
        };
        // The width and height limits are passed to WinUiWindowSizer through the base class, which
        // activates the window off-screen and shows it after fitting.
        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 460,
            MinWidth = 380,
            MaxWidth = 900,
            MaxHeight = 600,
            SuppressOuterScrollWhenFits = true
        });
    }
}
