/*
 * Implements the coordinator's UI host by sending each UI request through Dispatch onto the
 * dispatcher queue that Attach captures. The request then goes to the window manager, the tray
 * service, the dialog helper or the coordinator. Attach should run on the UI thread, because it
 * captures the queue of the calling thread. Before Attach, actions run inline.
 */
using Microsoft.UI.Dispatching;
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Services;

public sealed class WinUiAppHost : IAppUiHost
{
    private AppCoordinator _coordinator;
    private AppWindowManager _windows;
    private DispatcherQueue _dispatcher;

    public void Attach(AppCoordinator coordinator, AppWindowManager windows)
    {
        _coordinator = coordinator;
        _windows = windows;
        // On a thread with no dispatcher queue this is null, and Dispatch then runs every action
        // inline on the calling thread.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
    }

    public void Dispatch(Action action)
    {
        if (_dispatcher == null)
        {
            action();
            return;
        }

        if (_dispatcher.HasThreadAccess)
        {
            action();
            return;
        }

        // The result of TryEnqueue is ignored, so an action the queue refuses is dropped without
        // notice.
        _dispatcher.TryEnqueue(() => action());
    }

    public void ShowMessage(AppMessageRequest request)
    {
        // The async lambda becomes a fire-and-forget Action, so ShowMessage returns before the
        // dialog closes. The inner catch is where dialog errors get logged.
        Dispatch(async () =>
        {
        try
        {
            await Views.WinUiDialogHelper.ShowMessageAsync(App.Windows.GetDialogRoot(),
                request.Message,
                request.Title, false);
        }
        catch (Exception ex)
        {
            _coordinator?.Logger.Error("ShowMessage failed.", ex);
        }
        });
    }

    public void OpenWindow(AppWindowKind kind, object context = null)
    {
        Dispatch(() =>
        {
            _windows?.Open(kind, context);
        });
    }

    public void UpdateTrayMenu(TrayMenuState state)
    {
        Dispatch(() =>
        {
            App.Tray.ApplyMenuState(state);
        });
    }

    public void ShowBalloon(string title, string message, AppBalloonIcon icon = AppBalloonIcon.Info)
    {
        Dispatch(() =>
        {
            App.Tray.ShowBalloon(title, message, icon);
        });
    }

    public void ExitApplication()
    {
        // Teardown order: the tray icon is removed first, then the coordinator is disposed, the
        // keeper is closed and the application exits.
        Dispatch(() =>
        {
            App.Tray.Dispose();
            _coordinator?.Dispose();
            App.Keeper.Close();
            Microsoft.UI.Xaml.Application.Current.Exit();
        });
    }

    public void OnKeyboardListenStarted()
    {
        _coordinator?.Logger.Info("Keyboard listen started.");
        _coordinator?.SetControlsBindingListenActive(true);
    }

    /// <summary>
    /// Unlike the window and tray calls, the listen handlers are not dispatched. They run on the
    /// caller's thread and do nothing before Attach.
    /// </summary>
    public void OnKeyboardListenFinished()
    {
        if (_coordinator == null)
        {
            return;
        }

        _coordinator.SetControlsBindingListenActive(false);
        _coordinator.ReloadSettings(false);
        _coordinator.Logger.Info("Keyboard listen finished.");
    }

    public void OnSettingsSaved()
    {
        _coordinator?.ReloadSettings(false);
    }
}
