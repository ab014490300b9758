/*
 * Shows the result of an update check and, for users on the beta channel, offers a downgrade to
 * the latest stable build. The constructor picks title and body text from the check result and
 * builds a card with a progress row that starts collapsed. It then chooses a footer with or
 * without a revert button. Reverting asks for confirmation, downloads the stable installer while
 * showing progress, then launches the installer and exits; on failure it restores the idle layout.
 * The _isWorking flag links the revert handler and the close button, so the page cannot be
 * dismissed mid-download.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Utilities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using CustomQuickChats.Updates;

namespace CustomQuickChats.WinUI.Views;

public sealed class UpdatesStatusPage : Page
{
    /// <summary>
    /// Space between title and body; the edge gap pads the top and bottom of the card, whose own
    /// vertical padding is zero.
    /// </summary>
    private const double StatusCardGap = 12;
    private const double StatusCardEdgeGap = 21;
    /// <summary>
    /// Height of the progress row while shown, and the bar's fixed height.
    /// </summary>
    private const double ProgressRowHeight = 12;
    private readonly AppUpdateService _updateService;
    /// <summary>
    /// Null when the check failed or returned no stable release, which hides the revert button and
    /// makes RevertToStableAsync return at once.
    /// </summary>
    private readonly AppReleaseInfo? _stableRelease;
    private readonly TextBlock _bodyBlock;
    private readonly ProgressBar _progressBar;
    private readonly Grid _progressHost;
    /// <summary>
    /// Created only when the revert conditions hold, so every use checks for null.
    /// </summary>
    private readonly Button? _revertButton;
    private readonly Button _closeButton;
    /// <summary>
    /// Set once the revert is confirmed and cleared only if download or launch throws; it blocks
    /// Close and repeated reverts.
    /// </summary>
    private bool _isWorking;

    /// <summary>
    /// Raised by the close button only while no revert is running; the host decides how to close
    /// the page.
    /// </summary>
    public event EventHandler? RequestClose;

    public UpdatesStatusPage(AppCoordinator coordinator, UpdatesStatusRequest request)
    {
        _updateService = coordinator.AppUpdateService;
        var result = request?.CheckResult;
        _stableRelease = result?.StableRelease;
        string titleText;
        string bodyText;
        bool treatAsBeta = false;

        // A null request and an unreachable result both give the error title; treatAsBeta stays
        // false, so no revert button can appear.
        if (result == null || !result.IsReachable)
        {
            titleText = "Could Not Check for Updates";
            bodyText = result?.ErrorMessage ?? "Unknown error.";
        }
        else
        {
            titleText = "Custom Quick Chats is up to date!";
            // A preview override wins; otherwise the page counts as beta when the service's
            // channel equals "beta", ignoring case.
            treatAsBeta = request?.PreviewTreatAsBetaChannel ?? string.Equals(
                _updateService.ResolveUpdateChannel(),
                "beta",
                StringComparison.OrdinalIgnoreCase);
            var currentLabel = string.IsNullOrWhiteSpace(request?.PreviewCurrentVersion)
                ? _updateService.CurrentVersionLabel
                : request.PreviewCurrentVersion;
            // Display versions are preferred over raw ones, and either may be null when the result
            // has no matching release.
            var latestVersion = result.Release?.DisplayVersion ?? result.Release?.Version;
            var stableVersion = result.StableRelease?.DisplayVersion ?? result.StableRelease?.Version;
            bodyText = AppVersion.BuildUpdatesStatusVersionLines(treatAsBeta, currentLabel, latestVersion, stableVersion);
        }

        var header = WinUiPageHelper.BuildPageHeader(WinUiPageHelper.Title("Check for Updates"));
        var titleBlock = WinUiPageHelper.Centered(CreateStatusTitle(titleText));
        _bodyBlock = WinUiPageHelper.Centered(CreateStatusBody(bodyText));

        // The bar starts invisible and ignores input, and its host has zero height and is
        // collapsed, so the card holds no blank row until a revert starts.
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

        var bodyStack = new StackPanel { Spacing = 0 };
        bodyStack.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Fixed-height spacers stand in for stack spacing, which is zero, giving edge, title, gap,
        // body, progress, edge.
        bodyStack.Children.Add(CreateStatusGap(StatusCardEdgeGap));
        bodyStack.Children.Add(titleBlock);
        bodyStack.Children.Add(CreateStatusGap(StatusCardGap));
        bodyStack.Children.Add(_bodyBlock);
        bodyStack.Children.Add(_progressHost);
        bodyStack.Children.Add(CreateStatusGap(StatusCardEdgeGap));

        var cardPanel = WinUiPageHelper.Card(bodyStack);
        cardPanel.Padding = new Thickness(16, 0, 16, 0);

        // Clicks during a revert are ignored here as a second guard, since the button is also
        // disabled then.
        _closeButton = WinUiPageHelper.CloseButton(() =>
        {
            if (_isWorking)
            {
                return;
            }

            RequestClose?.Invoke(this, EventArgs.Empty);
        });

        // Worked out the same way as currentLabel, because that variable is scoped to the success
        // branch.
        var currentVersionLabel = string.IsNullOrWhiteSpace(request?.PreviewCurrentVersion)
            ? _updateService.CurrentVersionLabel
            : request.PreviewCurrentVersion;
        var showRevert = false;
        // Revert is offered only on beta, with a stable release that has both a download URL and
        // an installer hash, and when AppVersion reports the stable version as older than the
        // current label.
        if (treatAsBeta
            && _stableRelease != null
            && !string.IsNullOrWhiteSpace(_stableRelease.DownloadUrl)
            && !string.IsNullOrWhiteSpace(_stableRelease.InstallerSha256)
            && AppVersion.IsVersionOlderThan(_stableRelease.Version, currentVersionLabel))
        {
            showRevert = true;
        }

        StackPanel footer;
        if (showRevert)
        {
            var stableLabel = AppVersion.FormatStableDisplay(_stableRelease!.DisplayVersion ?? _stableRelease.Version);
            var revertText = $"Revert to v{stableLabel}";
            _revertButton = new Button { Content = revertText, MinWidth = 130 };
            _revertButton.Click += async (_, _) => await RevertToStableAsync();
            footer = WinUiPageHelper.BuildFooter(
                _revertButton,
                _closeButton);
        }
        else
        {
            footer = WinUiPageHelper.BuildFooter(_closeButton);
        }

        Content = WinUiPageHelper.BuildPageShell(
            header,
            cardPanel,
            footer,
            pageMargin: null,
            applySystemBackdrop: false,
            applyThemeBackground: true,
            scrollBody: false);

        // Checks that the footer shows both buttons with the expected captions.
        if (_revertButton != null)
        {
            WinUiPageLayoutGuard.VerifyFooterButtons(this, (string)_revertButton.Content, "Close");
        }
    }

    private async Task RevertToStableAsync()
    {
        // Stops re-entry from a second click while a revert is already running.
        if (_isWorking || _stableRelease == null)
        {
            return;
        }

        var stableLabel = AppVersion.FormatStableDisplay(_stableRelease.DisplayVersion ?? _stableRelease.Version);
        var confirm = await WinUiPageHelper.ConfirmAsync(
            XamlRoot,
            "Revert to last known stable build",
            $"Custom Quick Chats v{stableLabel}?",
            "Yes",
            "No",
            ContentDialogButton.Close,
            showWarningGlyph: true);
        if (!confirm)
        {
            return;
        }

        // Locks the UI before any await so Close cannot fire during the download, then opens the
        // progress row to its shown height and margin.
        _isWorking = true;
        if (_revertButton != null)
        {
            _revertButton.IsEnabled = false;
        }
        _closeButton.IsEnabled = false;
        _progressHost.Visibility = Visibility.Visible;
        _progressHost.Height = ProgressRowHeight;
        _progressHost.MinHeight = ProgressRowHeight;
        _progressHost.Margin = new Thickness(0, 12, 0, 0);
        _progressBar.Opacity = 1;
        _progressBar.IsHitTestVisible = true;
        _progressBar.Value = 0;
        _bodyBlock.Text = "Downloading stable version...";
        // The page just grew, so the window is asked to fit its new height.
        ScheduleHeightRefit();

        try
        {
            // Progress<int> captures the UI synchronization context when it is built here, so
            // these callbacks update controls on the UI thread; the bar is clamped to 0–100, while
            // the text shows the raw percent and switches to the completion message at 100 or
            // more.
            var progress = new Progress<int>(percent =>
            {
                _progressBar.Value = Math.Clamp(percent, 0, 100);
                _bodyBlock.Text = percent >= 100
                    ? "Download complete. Starting installer..."
                    : $"Downloading stable version... {percent}%";
            });

            // No cancellation token is passed, so once started the download runs until it finishes
            // or throws.
            var installerPath = await _updateService.DownloadInstallerAsync(_stableRelease, progress, System.Threading.CancellationToken.None);
            _bodyBlock.Text = "Launching installer. Custom Quick Chats will close.";
            // On success _isWorking stays true and the buttons stay disabled while the app exits.
            _updateService.LaunchInstallerAndExit(installerPath);
        }
        catch (Exception ex)
        {
            // Restores exactly the idle values set in the constructor, so a later retry starts
            // from the same layout.
            _isWorking = false;
            if (_revertButton != null)
            {
                _revertButton.IsEnabled = true;
            }
            _closeButton.IsEnabled = true;
            _progressBar.Opacity = 0;
            _progressBar.IsHitTestVisible = false;
            _progressHost.Visibility = Visibility.Collapsed;
            _progressHost.Height = 0;
            _progressHost.MinHeight = 0;
            _progressHost.Margin = new Thickness(0);
            _bodyBlock.Text = "Revert download failed.";
            // The progress row has collapsed, so the page shrinks back before the error dialog
            // shows the exception message.
            ScheduleHeightRefit();
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Custom Quick Chats could not download or start the stable installer.\n\n" + ex.Message,
                "Custom Quick Chats - Revert Failed",
                false);
        }
    }

    private void ScheduleHeightRefit()
    {
        // Queued on the dispatcher instead of run inline, so the resize happens on a later pass
        // after the current property changes; the TryEnqueue result is ignored.
        DispatcherQueue.TryEnqueue(() => WinUiWindowSizer.RequestHeightRefit(this));
    }

    /// <summary>
    /// Empty border used as a fixed-height spacer in the card stack.
    /// </summary>
    private static Border CreateStatusGap(double height)
    {
        return new Border
        {
            Height = height,
            MinHeight = height,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    private static TextBlock CreateStatusTitle(string text)
    {
        // Brush is looked up in application resources each time a title is created, and cast to
        // Brush.
        var foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CqcTextPrimaryBrush"];
        return new TextBlock
        {
            Text = text,
            FontSize = 14,
            LineHeight = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Normal,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            IsTextSelectionEnabled = true,
            Margin = new Thickness(0)
        };
    }

    private static TextBlock CreateStatusBody(string text)
    {
        var foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CqcTextSecondaryBrush"];
        return new TextBlock
        {
            Text = text,
            FontSize = 13,
            LineHeight = 13,
            Foreground = foreground,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWholeWords,
            IsTextSelectionEnabled = true,
            Margin = new Thickness(0)
        };
    }
}
