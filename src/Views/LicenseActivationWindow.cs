/*
 * Shows the license activation page in a titled window that closes when the page raises
 * RequestClose and sizes itself to its content within fixed limits.
 */
using CustomQuickChats.Core;
using Microsoft.UI.Windowing;

namespace CustomQuickChats.WinUI.Views;

public sealed class LicenseActivationWindow : AppWindowBase
{
    public LicenseActivationWindow(AppCoordinator coordinator, LicenseActivationRequest request)
        : base("Custom Quick Chats - Activate")
    {
        var page = new LicenseActivationPage(coordinator, request);
        // The page has no window reference, so this handler is how it closes its own window.
        page.RequestClose += (_, _) => Close();

        // Starts at 731 wide within 420–1600, caps height at 820, keeps content width fixed, and
        // sets a 420 by 420 resize minimum.
        SetContentAndAutoFit(
            page,
            new WinUiAutoFitOptions
            {
                    InitialClientWidth = 731,
                    MinWidth = 420,
                    MaxWidth = 1600,
                    MaxHeight = 820,
                    LockContentWidth = true,
                    ResizeMinWidth = 420,
                     ResizeMinHeight = 420
            });
    }
}
