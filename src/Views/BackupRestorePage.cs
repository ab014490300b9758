/*
 * Lists JSON settings snapshots from a Backups folder next to the settings file, shows details for
 * the selected one, and copies it over the settings file after the user confirms. The constructor
 * builds the layout and calls LoadBackups. Selection changes run UpdateDetails, which sets the
 * restore button state, switches the details panel between its two fixed heights and queues a
 * window height refit. A restore first writes a timestamped copy of the current settings, then
 * overwrites the settings file, asks the coordinator to reload, and reloads the list.
 * GetBackupDirectory supplies the folder for listing, opening and the pre-restore copy.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Settings;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Diagnostics;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Backup and restore page.
/// </summary>
public sealed class BackupRestorePage : Page
{
    /// <summary>
    /// Details height when no backup is selected.
    /// Shows only header text / empty state.
    /// </summary>
    private const double SummaryDetailsHeight = 36;

    /// <summary>
    /// Details height when a backup is selected.
    /// Shows filename, date, size, and path.
    /// </summary>
    private const double SelectedDetailsHeight = 108;

    /// <summary>
    /// Used for SettingsService and to reload settings once a restore has overwritten the file.
    /// </summary>
    private readonly AppCoordinator _coordinator;
    private readonly SettingsService _settingsService;

    /// <summary>
    /// ItemsSource is always a List of BackupListItem, so UpdateDetails can read its count through
    /// IList.
    /// </summary>
    private readonly ListView _backupList;
    /// <summary>
    /// Read-only text shown inside _detailsScroll; its text is either the one-line summary or the
    /// multi-line details of the selected file.
    /// </summary>
    private readonly TextBox _detailsBlock;
    private readonly ScrollViewer _detailsScroll;
    private readonly Button _restoreButton;

    /// <summary>
    /// Raised when the page requests that its host window close.
    /// </summary>
    public event EventHandler? RequestClose;

    /// <summary>
    /// Creates the backup/restore page.
    /// </summary>
    public BackupRestorePage(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        _settingsService = coordinator.SettingsService;

        FrameworkElement header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title("Backup / Restore"),
            WinUiPageHelper.Body(
                "Restore a previous settings snapshot. Your current settings are backed up " +
                "automatically before any restore."));

        // Height and MaxHeight are both fixed at 280, so a long list scrolls inside the ListView
        // instead of making the page taller.
        _backupList = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"],
            BorderThickness = new Thickness(0),
            Height = 280,
            MaxHeight = 280,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Every selection change, including a cleared selection, reruns UpdateDetails, which keeps
        // the restore button and panel height in step with the selection.
        _backupList.SelectionChanged += (_, _) => UpdateDetails();

        _detailsBlock = WinUiPageHelper.ReadOnlyDetailsTextBox();

        // Starts collapsed: Height, MinHeight and MaxHeight are all equal, so the panel cannot
        // stretch, and scrolling stays off until a backup is selected.
        _detailsScroll = new ScrollViewer
        {
            Height = SummaryDetailsHeight,
            MinHeight = SummaryDetailsHeight,
            MaxHeight = SummaryDetailsHeight,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Content = _detailsBlock
        };

        Button refreshButton = new()
        {
            Content = "Refresh",
            MinWidth = 90
        };

        refreshButton.Click += (_, _) => LoadBackups();

        // Starts disabled; UpdateRestoreButtonState enables it only while a BackupListItem is
        // selected.
        _restoreButton = new Button
        {
            Content = "Restore Selected",
            MinWidth = 120,
            IsEnabled = false
        };

        _restoreButton.Click += async (_, _) => await RestoreSelectedAsync();

        Button openFolderButton = new()
        {
            Content = "Open Folder",
            MinWidth = 110
        };

        openFolderButton.Click += async (_, _) => await OpenBackupsFolderAsync();

        Button closeButton = WinUiPageHelper.CloseButton(
            onClose: () => RequestClose?.Invoke(this, EventArgs.Empty));

        // IMPORTANT:
        // Do NOT put a ScrollViewer around this list.
        // The native ListView has its own vertical scrolling behavior.
        // The details panel below it is the summary/details scroll viewer.
        Border backupListBorder = new()
        {
            Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CqcBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)Application.Current.Resources["CqcCornerRadiusSmall"],
            Padding = new Thickness(4),
            Child = _backupList
        };

        StackPanel backupCardContent = new()
        {
            Spacing = 8
        };

        backupCardContent.Children.Add(
            WinUiPageHelper.SectionTitle("Available backups"));

        backupCardContent.Children.Add(backupListBorder);

        Border listCard = WinUiPageHelper.Card(backupCardContent);

        Grid content = new()
        {
            RowSpacing = 12
        };

        content.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        content.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        Border detailsCard = WinUiPageHelper.Card(_detailsScroll);

        Grid.SetRow(listCard, 0);
        Grid.SetRow(detailsCard, 1);

        content.Children.Add(listCard);
        content.Children.Add(detailsCard);

        StackPanel footer = WinUiPageHelper.BuildFooter(
            _restoreButton,
            openFolderButton,
            refreshButton,
            closeButton);

        Content = WinUiPageHelper.BuildPageShell(
            header,
            content,
            footer,
            pageMargin: null,
            scrollContent: false,
            lockedLayout: true,
            pageSurface: false);

        // The labels are passed in the same order the buttons were given to BuildFooter.
        WinUiPageLayoutGuard.VerifyFooterButtons(
            this,
            "Restore Selected",
            "Open Folder",
            "Refresh",
            "Close");

        // The first load runs here, so the list is filled and the backup folder exists as soon as
        // the page is built.
        LoadBackups();
    }

    /// <summary>
    /// Loads available settings backups.
    /// </summary>
    private void LoadBackups()
    {
        string backupDirectory = GetBackupDirectory();
        // Creates the folder on first use, so GetFiles below always has a directory to search.
        Directory.CreateDirectory(backupDirectory);

        // Only top-level *.json files, newest write time first. Size uses N0 in the current
        // culture, so a 12345-byte file shows as "12,345 bytes" where commas group digits.
        List<BackupListItem> backups = Directory.GetFiles(backupDirectory, "*.json")
            .Select(path => new FileInfo(path))
            .OrderByDescending(file => file.LastWriteTime)
            .Select(file => new BackupListItem
            {
                Name = file.Name,
                Modified = file.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Size = $"{file.Length:N0} bytes",
                FullPath = file.FullName
            })
            .ToList();

        // The new list has nothing selected, so the calls below reset the panel to the summary
        // text and disable restore.
        _backupList.ItemsSource = backups;

        SetSummaryDetailsText(backups.Count);
        SetDetailsPanelExpanded(false);
        UpdateRestoreButtonState();
        ScheduleHeightRefit();
    }

    /// <summary>
    /// Sets the collapsed details text.
    /// This is intentionally one short line only.
    /// </summary>
    private void SetSummaryDetailsText(int fileCount)
    {
        // Zero files gives the empty message; for example, 3 files gives "Found 3 backup(s).
        // Select one to see details."
        _detailsBlock.Text = fileCount == 0
            ? "No settings backups found yet."
            : $"Found {fileCount} backup(s). Select one to see details.";
    }

    /// <summary>
    /// Expands or collapses the details panel.
    /// </summary>
    private void SetDetailsPanelExpanded(bool expanded)
    {
        // 36 fits the one-line summary; 108 fits the five-line details. A vertical scroll bar
        // appears only when expanded, because the path may run over several lines.
        double height = expanded
            ? SelectedDetailsHeight
            : SummaryDetailsHeight;

        _detailsScroll.Height = height;
        _detailsScroll.MinHeight = height;
        _detailsScroll.MaxHeight = height;

        _detailsScroll.VerticalScrollBarVisibility = expanded
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Disabled;
    }

    /// <summary>
    /// Schedules a resize pass after layout updates.
    /// </summary>
    private void ScheduleHeightRefit()
    {
        // Queued so the refit runs after the current pass has applied the new panel height. The
        // TryEnqueue result is ignored, so if the queue refuses the work, no refit happens.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () =>
        {
            _detailsScroll.UpdateLayout();
            UpdateLayout();
            // Asks the window sizer to fit the window height to the page's new content.
            WinUiWindowSizer.RequestHeightRefit(this);
        });
    }

    /// <summary>
    /// Updates details for selected backup.
    /// </summary>
    private void UpdateDetails()
    {
        // Runs before either branch, so the button is correct whether or not an item is selected.
        UpdateRestoreButtonState();

        if (_backupList.SelectedItem is not BackupListItem item)
        {
            // A null ItemsSource counts as 0 files, giving the empty-state message.
            int count = (_backupList.ItemsSource as System.Collections.IList)?.Count ?? 0;

            SetSummaryDetailsText(count);
            SetDetailsPanelExpanded(false);
            ScheduleHeightRefit();
            return;
        }

        SetDetailsPanelExpanded(true);

        // Produces File, Modified and Size lines, a blank line, then the full path on its own
        // line.
        _detailsBlock.Text =
            $"File: {item.Name}{Environment.NewLine}" +
            $"Modified: {item.Modified}{Environment.NewLine}" +
            $"Size: {item.Size}{Environment.NewLine}{Environment.NewLine}" +
            $"Path:{Environment.NewLine}{item.FullPath}";

        ScheduleHeightRefit();
    }

    /// <summary>
    /// Updates restore button primary state.
    /// </summary>
    private void UpdateRestoreButtonState()
    {
        bool hasSelection = _backupList.SelectedItem is BackupListItem;

        if (hasSelection)
        {
            // Tag and Style are set together; ClearValue in the other branch drops the local
            // style, so the button falls back to its default look.
            _restoreButton.Tag = "CqcPrimaryButton";
            _restoreButton.Style = (Style)Application.Current.Resources["CqcPrimaryButtonStyle"];
            _restoreButton.IsEnabled = true;
        }
        else
        {
            _restoreButton.Tag = null;
            _restoreButton.ClearValue(FrameworkElement.StyleProperty);
            _restoreButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Restores selected backup.
    /// </summary>
    private async Task RestoreSelectedAsync()
    {
        // The File.Exists check also catches a file deleted after the list was loaded.
        if (_backupList.SelectedItem is not BackupListItem item ||
            !File.Exists(item.FullPath))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Select a valid backup file first.");

            return;
        }

        bool shouldRestore = await WinUiPageHelper.ConfirmAsync(
            XamlRoot,
            title: "Custom Quick Chats",
            message:
                "Restore this backup?\n\n" +
                $"{item.Name}\n\n" +
                "Custom Quick Chats will first back up your current settings, then replace settings.json with this backup.",
            primaryButtonText: "Restore",
            cancelButtonText: "Cancel");

        if (!shouldRestore)
        {
            return;
        }

        try
        {
            // Runs before the overwrite. If it throws, the copy below never happens and the catch
            // shows the error.
            string preRestoreBackupPath = BackupCurrentSettingsBeforeRestore();

            // Replaces the settings file in place with the chosen snapshot.
            File.Copy(item.FullPath, _settingsService.SettingsPath, overwrite: true);

            // No toast here, because the dialog below reports the result.
            _coordinator.ReloadSettings(showToast: false);

            // Reloads the list so the new pre-restore copy appears; having the latest write time,
            // it sorts to the top.
            LoadBackups();

            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Settings restored from backup.\n\n" +
                $"Restored backup:\n{item.FullPath}\n\n" +
                $"Current settings were backed up first:\n{preRestoreBackupPath}");
        }
        catch (Exception exception)
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Settings could not be restored.\n\n" +
                exception.Message);
        }
    }

    /// <summary>
    /// Opens the backup folder in File Explorer.
    /// </summary>
    private async Task OpenBackupsFolderAsync()
    {
        try
        {
            string backupDirectory = GetBackupDirectory();
            Directory.CreateDirectory(backupDirectory);

            // UseShellExecute must be true so a folder path is opened by the shell rather than
            // started as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = backupDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Backups folder could not be opened.\n\n" +
                exception.Message);
        }
    }

    /// <summary>
    /// Returns the path of the copy it wrote, which RestoreSelectedAsync shows in its success
    /// message.
    /// </summary>
    private string BackupCurrentSettingsBeforeRestore()
    {
        string backupDirectory = GetBackupDirectory();
        Directory.CreateDirectory(backupDirectory);

        // The timestamp includes milliseconds. Because overwrite is false, a name clash throws
        // instead of replacing an earlier copy.
        string timestamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss-fff");
        string backupPath = Path.Combine(
            backupDirectory,
            $"settings_before_restore_{timestamp}.json");

        if (File.Exists(_settingsService.SettingsPath))
        {
            File.Copy(_settingsService.SettingsPath, backupPath, overwrite: false);
        }
        else
        {
            // If no settings file exists, "{}" is written so a copy still exists and the returned
            // path is real.
            File.WriteAllText(backupPath, "{}");
        }

        return backupPath;
    }

    private string GetBackupDirectory()
    {
        // GetDirectoryName gives null or empty for a root or empty path, which sends control to
        // the fallback below.
        string? appDirectory = Path.GetDirectoryName(_settingsService.SettingsPath);

        if (!string.IsNullOrWhiteSpace(appDirectory))
        {
            return Path.Combine(appDirectory, "Backups");
        }

        // Fallback is a Backups folder directly under the roaming ApplicationData folder.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Backups");
    }

    /// <summary>
    /// Row model for the list; with no item template set, the ListView shows each row's ToString
    /// text.
    /// </summary>
    private sealed class BackupListItem
    {
        public required string Name { get; init; }
        public required string Modified { get; init; }
        public required string Size { get; init; }
        public required string FullPath { get; init; }

        public override string ToString()
        {
            // For example, a file named a.json shows as its name, its modified time and "1,024
            // bytes", separated by middle dots.
            return $"{Name}  ·  {Modified}  ·  {Size}";
        }
    }
}
