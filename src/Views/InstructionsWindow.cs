/*
 * Wraps the instructions page in a window and turns each of its navigation events into a
 * coordinator call, mostly as tray commands, so they open the same windows the tray menu would.
 * Closing goes through the page's close request, which the page raises from its Close button and
 * from Escape.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Settings;

namespace CustomQuickChats.WinUI.Views;

public sealed class InstructionsWindow : AppWindowBase
{
    public InstructionsWindow(CustomQuickChats.Core.AppCoordinator coordinator)
        : base("Custom Quick Chats - Instructions")
    {
        var page = new InstructionsPage(coordinator);
        page.OpenGettingStartedRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenGettingStarted);
        page.OpenAboutRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenAbout);
        page.OpenActivateRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenActivate);
        page.OpenUpdatesRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.CheckForAppUpdates);
        page.OpenControlsRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenControlsKeybinds);
        // Skips the tray command path and opens Controls / Keybinds with an explicit request for
        // main tab index 2, which this window uses for the game-session link.
        page.OpenControlsGameSessionTabRequested += (_, _) =>
            coordinator.OpenControlsKeybinds(new ControlsKeybindsOpenRequest
            {
                InitialMainTabIndex = 2
            });
        page.OpenQuickChatsEditorRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenQuickChatsEditor);
        page.OpenOptionsRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenOptions);
        page.OpenBackupRestoreRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.OpenBackupRestore);
        page.OpenSupportContactRequested += (_, _) => coordinator.HandleTrayCommand(TrayCommand.SendSupportEmail);
        page.RequestClose += (_, _) => Close();
        // Unlike the setup wizard window, this one gives an initial height and turns content
        // measuring off, so it opens at fixed starting dimensions within these bounds.
        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 820,
            InitialClientHeight = 860,
            FillViewport = true,
            LockContentWidth = true,
            UseContentMeasure = false,
            MinWidth = 660,
            MaxWidth = 1600,
            MaxHeight = 960,
            ResizeMinWidth = 420,
            ResizeMinHeight = 360
        });
    }
}
