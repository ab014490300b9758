/*
 * Wraps a Windows Forms tray host: menu state and balloon requests are forwarded to it, and the
 * menu commands it reports are logged and passed to the coordinator on the UI thread. Until
 * Initialize creates the host, menu and balloon calls do nothing.
 */
using System.Windows.Forms;
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Services;

public sealed class TrayIconService : IDisposable
{
    private readonly AppCoordinator _coordinator;
    private WinFormsTrayHost _tray;

    public TrayIconService(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public void Initialize()
    {
        _tray = new WinFormsTrayHost(RunTrayCommand);
        _tray.Initialize();
    }

    public void ApplyMenuState(TrayMenuState state)
    {
        _tray?.ApplyMenuState(state);
    }

    public void ShowBalloon(string title, string message, AppBalloonIcon icon = AppBalloonIcon.Info)
    {
        _tray?.ShowBalloon(title, message, icon);
    }

    public void Dispose()
    {
        _tray?.Dispose();
    }

    /// <summary>
    /// The command is logged, then queued to the UI thread for the coordinator. Failures while
    /// logging or queuing are logged instead of reaching the tray host.
    /// </summary>
    private void RunTrayCommand(TrayCommand command)
    {
        try
        {
            _coordinator.Logger.Info("Tray menu selected: " + command);
            App.Windows.RunOnUiThread(() =>
            {
                _coordinator.HandleTrayCommand(command);
            });
        }
        catch (Exception ex)
        {
            _coordinator.Logger.Error("Tray command failed: " + command, ex);
        }
    }
}
