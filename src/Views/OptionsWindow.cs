/*
 * Hosts an options page built from the coordinator in a window that auto-fits the page within
 * fixed size limits and closes directly when the page asks.
 */
using CustomQuickChats.Core;
using CustomQuickChats.WinUI.Handlers;

namespace CustomQuickChats.WinUI.Views;

public sealed class OptionsWindow : AppWindowBase
{
    public OptionsWindow(AppCoordinator coordinator)
        : base("Custom Quick Chats - Options")
    {
        var page = new OptionsPage(coordinator);
        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 640,
            MinWidth = 520,
            MaxWidth = 1600,
            MaxHeight = 1200,
            SuppressOuterScrollWhenFits = true,
            ResizeMinWidth = 400,
            ResizeMinHeight = 420
        });
        // Page-requested closes take the no-confirmation path, separate from the unsaved-changes
        // guard attached next.
        page.RequestClose += (_, _) => CloseWithoutConfirmation();
        AttachUnsavedChangesGuard(page);
    }
}
