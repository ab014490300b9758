/*
 * Hosts the setup wizard page in its own window, forwards the page's navigation requests to the
 * coordinator as tray commands, and records that first-run help has been shown once the wizard is
 * dismissed in first-run, non-preview mode. The page's close request and the window's Closed event
 * both lead to that same marking, and a guard keeps settings from being saved more than once per
 * window.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Settings;
using Microsoft.UI.Xaml;

namespace CustomQuickChats.WinUI.Views;

public sealed class GettingStartedWindow : AppWindowBase
{
    /// <summary>
    /// Set once the first-run flag is saved, so the close-request path and the Closed event that
    /// follows it do not both write settings.
    /// </summary>
    private bool _markedFirstRunComplete;

    public GettingStartedWindow(AppCoordinator coordinator, GettingStartedRequest request)
        : base(GetWindowTitle(request))
    {
        var page = new SetupWizardPage(coordinator, request);

        page.OpenActivateRequested += (_, _) =>
            coordinator.HandleTrayCommand(TrayCommand.OpenActivate);
        page.OpenQuickChatsEditorRequested += (_, _) =>
            coordinator.HandleTrayCommand(TrayCommand.OpenQuickChatsEditor);
        page.OpenOptionsRequested += (_, _) =>
            coordinator.HandleTrayCommand(TrayCommand.OpenOptions);
        page.RequestClose += (_, _) =>
        {
            MarkFirstRunCompleteIfNeeded(coordinator, request);
            Close();
        };
        Closed += (_, _) =>
            MarkFirstRunCompleteIfNeeded(coordinator, request);

        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = 820,
            MinWidth = 600,
            MaxWidth = 1600,
            MaxHeight = 820,
            ResizeMinWidth = 480,
            ResizeMinHeight = 420
        });
    }

    private void MarkFirstRunCompleteIfNeeded(AppCoordinator coordinator, GettingStartedRequest request)
    {
        // A null request, a non-first-run request or preview mode leaves settings untouched.
        if (_markedFirstRunComplete || request?.FirstRunMode != true || request.PreviewMode)
            return;

        _markedFirstRunComplete = true;
        var settings = coordinator.SettingsService.LoadOrCreate();
        settings.HasShownFirstRunHelp = true;
        coordinator.SettingsService.Save(settings);
    }

    private static string GetWindowTitle(GettingStartedRequest request)
    {
        if (request is not null)
            return "Custom Quick Chats - Setup Wizard";

        return "Custom Quick Chats - Setup Wizard";
    }
}
