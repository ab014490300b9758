/*
 * Builds the update prompt page from the release in an update check result. The constructor lays
 * out the title, version lines, release notes, a status label, a collapsed progress row and two
 * buttons, then passes them to the page shell. "Not Now" saves the version as skipped in settings
 * and raises RequestClose so the host can close. "Download and Install" runs InstallUpdateAsync,
 * which shows the progress row, feeds download percentages into the bar and label, then hands the
 * installer path to the update service. On failure it restores the idle layout and shows an error
 * message, and each layout change queues a window height refit.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Utilities;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading;
using System.Threading.Tasks;
using CustomQuickChats.Updates;
using Windows.System;

namespace CustomQuickChats.WinUI.Views;

public sealed class UpdateAvailablePage : Page
{
    /// <summary>
    /// Used as the progress bar height, the status label's top margin and the spacing of the button
    /// row and card stack.
    /// </summary>
    private const double ProgressRowHeight = 12;
    private const double TitleBlockGap = 17;
    private readonly AppUpdateService _updateService;
    private readonly CustomQuickChats.Settings.SettingsService _settingsService;
    private readonly AppReleaseInfo _release;
    private readonly TextBlock _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Grid _progressHost;
    private readonly Button _installButton;
    private readonly Button _laterButton;
    /// <summary>
    /// Blocks a second install while one is running; only the catch path resets it, so after a
    /// successful download the buttons stay disabled.
    /// </summary>
    private bool _isWorking;

    public event EventHandler? RequestClose;

    public UpdateAvailablePage(AppCoordinator coordinator, UpdatePromptRequest request)
    {
        _updateService = coordinator.AppUpdateService;
        _settingsService = coordinator.SettingsService;
        // A null request or missing release throws here, before any UI exists.
        _release = request?.CheckResult.Release ?? throw new InvalidOperationException("Update release info is required.");

        // The case-insensitive match means "Beta" or "BETA" also selects the beta title and info
        // card.
        var isBetaRelease = string.Equals(_release.Channel, "beta", StringComparison.OrdinalIgnoreCase);
        // Falls back to the raw Version when DisplayVersion is null, empty or whitespace.
        var newerVersion = string.IsNullOrWhiteSpace(_release.DisplayVersion)
            ? _release.Version
            : _release.DisplayVersion;
        var previousVersion = _updateService.CurrentVersionLabel;
        // Null when the check returned no stable release; it is passed on to the version-lines
        // builder as is.
        var stableVersion = request?.CheckResult.StableRelease?.DisplayVersion
            ?? request?.CheckResult.StableRelease?.Version;
        var versionText = AppVersion.BuildUpdateAvailableVersionLines(isBetaRelease, previousVersion, newerVersion, stableVersion);
        var versionBlock = new StackPanel { Spacing = TitleBlockGap };
        if (isBetaRelease)
        {
            versionBlock.Children.Add(WinUiPageHelper.Centered(CreateUpdateTitle("A new beta version of Custom Quick Chats is available.")));
            versionBlock.Children.Add(WinUiPageHelper.BuildBetaUpdateInfoCard());
            versionBlock.Children.Add(WinUiPageHelper.Centered(WinUiPageHelper.Body(versionText)));
        }
        else
        {
            versionBlock.Children.Add(WinUiPageHelper.Centered(CreateUpdateTitle("A new version of Custom Quick Chats is available.")));
            versionBlock.Children.Add(WinUiPageHelper.Centered(WinUiPageHelper.Body(versionText)));
        }

        var bodyStack = new StackPanel { Spacing = 9 };
        bodyStack.Children.Add(versionBlock);
        bodyStack.Children.Add(WinUiPageHelper.BuildUpdateNotesSeparator());
        var notesHeading = WinUiPageHelper.Centered(WinUiPageHelper.SectionTitle("What's new:"));
        notesHeading.Margin = new Thickness(0, 1, 0, 0);
        bodyStack.Children.Add(notesHeading);
        // The notes card goes into the card stack, not the body stack, so it sits above the status
        // label and progress row.
        var notesCard = WinUiPageHelper.BuildReleaseNotesCard(_release.ReleaseNotes, 0, 238);

        _statusLabel = WinUiPageHelper.Centered(WinUiPageHelper.Body("Would you like to download and install the update now?"));
        _statusLabel.TextAlignment = TextAlignment.Center;
        _statusLabel.Margin = new Thickness(0, ProgressRowHeight, 0, 0);
        // The bar starts at opacity 0 and ignores hit tests, and its host grid below is collapsed
        // with zero height, so the row takes no space until an install starts.
        _progressBar = new ProgressBar
        {
            Opacity = 0,
            IsHitTestVisible = false,
            Maximum = 100,
            Height = ProgressRowHeight,
            MinHeight = ProgressRowHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        _progressHost = new Grid
        {
            Height = 0,
            MinHeight = 0,
            Margin = new Thickness(0),
            Visibility = Visibility.Collapsed
        };
        _progressHost.Children.Add(_progressBar);

        _laterButton = new Button { Content = "Not Now", MinWidth = 130 };
        _laterButton.Click += (_, _) =>
        {
            // A skip is saved only when the release has a version; either way the window is asked
            // to close. Settings are loaded, changed by the service, then saved, in that order.
            if (!string.IsNullOrWhiteSpace(_release.Version))
            {
                var settings = _settingsService.LoadOrCreate();
                _updateService.MarkUpdateSkipped(settings, _release.Version);
                _settingsService.Save(settings);
            }

            RequestClose?.Invoke(this, EventArgs.Empty);
        };

        _installButton = new Button { Content = "Download and Install", MinWidth = 150 };
        // Download and launch failures are caught inside InstallUpdateAsync, which keeps the page
        // usable.
        _installButton.Click += async (_, _) => await InstallUpdateAsync();

        var centeredPair = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = ProgressRowHeight,
            Children =
            {
                _installButton,
                _laterButton
            }
        };

        var cardStack = new StackPanel { Spacing = ProgressRowHeight };
        cardStack.Children.Add(notesCard);
        cardStack.Children.Add(_statusLabel);
        cardStack.Children.Add(_progressHost);

        var footer = new StackPanel
        {
            Margin = new Thickness(0, 18, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                centeredPair
            }
        };

        Content = WinUiPageHelper.BuildPageShell(
            bodyStack,
            cardStack,
            footer,
            pageMargin: null,
            applySystemBackdrop: false,
            applyThemeBackground: true,
            scrollBody: false);
    }

    private async Task InstallUpdateAsync()
    {
        // A repeated click during a download returns here; the buttons are also disabled just
        // below.
        if (_isWorking)
        {
            return;
        }

        _isWorking = true;
        _installButton.IsEnabled = false;
        _laterButton.IsEnabled = false;
        // Expands the host from zero height to ProgressRowHeight with a small top margin, and the
        // refit below resizes the window to match.
        _progressHost.Visibility = Visibility.Visible;
        _progressHost.Height = ProgressRowHeight;
        _progressHost.MinHeight = ProgressRowHeight;
        _progressHost.Margin = new Thickness(0, 4, 0, 0);
        _progressBar.Opacity = 1;
        _progressBar.IsHitTestVisible = true;
        _progressBar.Value = 0;
        _statusLabel.Text = "Downloading update...";
        ScheduleHeightRefit();

        try
        {
            // Created on the UI thread, Progress<T> posts callbacks back to that thread, so
            // controls can be set here. The bar value is clamped to 0..100 but the label uses the
            // raw number: 42 shows "Downloading update... 42%", while 100 or more shows the
            // completion text.
            var progress = new Progress<int>(percent =>
            {
                _progressBar.Value = Math.Clamp(percent, 0, 100);
                _statusLabel.Text = percent >= 100
                    ? "Download complete. Starting installer..."
                    : $"Downloading update... {percent}%";
            });

            // Passing CancellationToken.None means nothing on this page can cancel the download.
            var installerPath = await _updateService.DownloadInstallerAsync(_release, progress, CancellationToken.None);
            _statusLabel.Text = "Launching installer. Custom Quick Chats will close.";
            _updateService.LaunchInstallerAndExit(installerPath);
        }
        catch (Exception ex)
        {
            // Reverses every change made at the start, so the page returns to its idle layout and
            // the user can retry or choose Not Now.
            _isWorking = false;
            _installButton.IsEnabled = true;
            _laterButton.IsEnabled = true;
            _progressBar.Opacity = 0;
            _progressBar.IsHitTestVisible = false;
            _progressHost.Visibility = Visibility.Collapsed;
            _progressHost.Height = 0;
            _progressHost.MinHeight = 0;
            _progressHost.Margin = new Thickness(0);
            _statusLabel.Text = "Update download failed.";
            ScheduleHeightRefit();
            // The exception message is appended after a blank line.
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Custom Quick Chats could not download or start the update.\n\n" + ex.Message,
                "Custom Quick Chats - Update Failed",
                false);
        }
    }

    /// <summary>
    /// The refit runs later on the page's dispatcher queue, after the current handler returns, not
    /// in the middle of the layout changes. TryEnqueue's result is ignored.
    /// </summary>
    private void ScheduleHeightRefit()
    {
        DispatcherQueue.TryEnqueue(() => WinUiWindowSizer.RequestHeightRefit(this));
    }

    /// <summary>
    /// Title text wraps on whole words and can be selected; its colour comes from the application's
    /// CqcTextPrimaryBrush resource.
    /// </summary>
    private static TextBlock CreateUpdateTitle(string text)
    {
        var foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CqcTextPrimaryBrush"];
        return new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Normal,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            IsTextSelectionEnabled = true
        };
    }
}
