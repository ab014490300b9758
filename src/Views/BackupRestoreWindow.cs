/*
 * Shows the backup/restore page in a titled window that closes when the page raises RequestClose
 * and sizes itself to the page within fixed limits.
 */
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Backup/restore window.
/// </summary>
public sealed class BackupRestoreWindow : AppWindowBase
{
    /// <summary>
    /// Creates the backup/restore window.
    /// </summary>
    public BackupRestoreWindow(AppCoordinator coordinator)
        : base("Custom Quick Chats - Backup/Restore")
    {
        BackupRestorePage page = new(coordinator);

        page.RequestClose += (_, _) => Close();

        // Starts from a 720 client width, with separate limits for fitting to the page and for
        // manual resizing.
        SetContentAndAutoFit(
            page,
            new WinUiAutoFitOptions
            {
                InitialClientWidth = 720,
                MinWidth = 620,
                MaxWidth = 1600,
                MaxHeight = 680,
                ResizeMinWidth = 560,
                ResizeMinHeight = 360
            });
    }
}
