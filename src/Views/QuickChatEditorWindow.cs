/*
 * Hosts the quick chat editor page in a window sized from the page's preferred dimensions, closing
 * without confirmation when the page requests it and attaching an unsaved-changes guard.
 */
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Views;

public sealed class QuickChatEditorWindow : AppWindowBase
{
    public QuickChatEditorWindow(AppCoordinator coordinator)
        : base("Custom Quick Chats - Edit Quick Chats")
    {
        var page = new QuickChatEditorPage(coordinator);
        // One computed width serves as both initial and minimum client width, with content width
        // locked.
        var width = QuickChatEditorPage.ComputePreferredClientWidth();
        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = width,
            MinWidth = width,
            LockContentWidth = true,
            SuppressOuterScrollWhenFits = true,
            InitialClientHeight = QuickChatEditorPage.ComputePreferredClientHeight(),
            MaxWidth = 1600,
            MaxHeight = 1200,
            ResizeMinWidth = 720,
            ResizeMinHeight = 420
        });

        // Closes requested by the page itself skip confirmation.
        page.RequestClose += (_, _) => CloseWithoutConfirmation();

        AttachUnsavedChangesGuard(page);
    }
}
