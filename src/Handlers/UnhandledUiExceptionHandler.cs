using CustomQuickChats.Core;
using Microsoft.UI.Xaml;

namespace CustomQuickChats.WinUI.Handlers;

/// <summary>
/// Keeps the tray app running after an unhandled exception on the UI thread: logs it and closes the open windows.
/// </summary>
public static class UnhandledUiExceptionHandler
{
    public static void Attach(Application application, AppCoordinator coordinator)
    {
        application.UnhandledException += (_, e) =>
        {
            coordinator.Logger.Error("Unhandled UI exception: " + e.Message, e.Exception);
            e.Handled = true;
            App.Windows.RecoverFromUiException();
        };
    }
}
