/*
 * Hosts a support-contact page in a window that closes when the page raises RequestClose and sizes
 * itself to its content within fixed width and height limits.
 */
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Views;

public sealed class SupportContactWindow : AppWindowBase
{
    public SupportContactWindow(AppCoordinator coordinator)
        : base("Custom Quick Chats - Contact Support")
    {
        var page = new SupportContactPage(coordinator);
        // The page cannot close its host, so this handler closes the window for it.
        page.RequestClose += (_, _) => Close();
        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 600,
            MinWidth = 520,
            MaxWidth = 760,
            MaxHeight = 1200,
            SuppressOuterScrollWhenFits = true,
            ResizeMinWidth = 480,
            ResizeMinHeight = 400,
        });
    }
}
