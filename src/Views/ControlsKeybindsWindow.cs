/*
 * Hosts the Controls / Keybinds page in its own window. It builds the page and opens the tab the
 * request names, or tab 0 when there is no request. It sizes the window around the page, closes
 * without confirmation when the page asks to, and attaches the unsaved-changes guard to the page.
 */
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Views;

public sealed class ControlsKeybindsWindow : AppWindowBase
{
    private readonly ControlsKeybindsPage _page;

    public ControlsKeybindsWindow(AppCoordinator coordinator, ControlsKeybindsOpenRequest? request)
        : base("Custom Quick Chats - Controls / Keybinds")
    {
        _page = new ControlsKeybindsPage(coordinator);
        // The tab is chosen before the page becomes the window content, so the first layout
        // already shows it.
        NavigateToMainTab(request?.InitialMainTabIndex ?? 0);
        SetContentAndAutoFit(_page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 760,
            MinWidth = 640,
            MaxWidth = 1600,
            MaxHeight = 1000,
            SuppressOuterScrollWhenFits = true,
            ResizeMinWidth = 480,
            ResizeMinHeight = 420
        });
        _page.RequestClose += (_, _) => CloseWithoutConfirmation();
        AttachUnsavedChangesGuard(_page);
    }

    /// <summary>
    /// Shows a main tab: 0 App Controls, 1 Chat Controls, 2 Game Session Counter.
    /// </summary>
    public void NavigateToMainTab(int index) => _page.SelectMainTab(index);
}
