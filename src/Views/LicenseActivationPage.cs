/*
 * Shows the saved license state and lets the user activate with a key, start the free trial or
 * deactivate. Each button runs its license-service call through RunAsync. RunAsync disables the
 * buttons, shows the call's message and then calls RefreshStatus. RefreshStatus re-reads the
 * stored state and decides which inputs and buttons are visible. The constructor calls
 * RefreshStatus once, so the first view matches what is saved.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Licensing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// License status, activation with a key, the free trial and deactivation, all through the license service.
/// </summary>
public sealed class LicenseActivationPage : Page
{
    private readonly AppCoordinator _coordinator;
    private readonly TextBlock _statusText;
    private readonly StackPanel _keyPanel;
    private readonly TextBox _keyBox;
    private readonly Button _activateButton;
    private readonly Button _trialButton;
    private readonly Button _deactivateButton;
    /// <summary>
    /// Holds the empty-key hint, the progress text, or the message from the last service call.
    /// </summary>
    private readonly TextBlock _messageLabel;

    /// <summary>
    /// Raised by the Close button for the hosting window to handle.
    /// </summary>
    public event EventHandler? RequestClose;

    public LicenseActivationPage(AppCoordinator coordinator, LicenseActivationRequest? request)
    {
        _coordinator = coordinator;
        Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"];

        var header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title("License Activation"),
            WinUiPageHelper.Body("Activate your license key or start a free trial on this PC."));

        _statusText = WinUiPageHelper.Body(string.Empty);
        _keyBox = WinUiPageHelper.CreateFormInput();
        _keyBox.PlaceholderText = "License key";
        // Activate goes through ActivateAsync so that an empty key is caught before the service is
        // contacted.
        _activateButton = WinUiPageHelper.PrimaryButton("Activate", () => _ = ActivateAsync());
        _trialButton = new Button { Content = "Start Free Trial", MinWidth = 120 };
        _trialButton.Click += async (_, _) => await RunAsync(() => _coordinator.LicenseApiClient.StartTrialAsync());
        _deactivateButton = new Button { Content = "Deactivate", MinWidth = 100 };
        _deactivateButton.Click += async (_, _) => await RunAsync(() => _coordinator.LicenseApiClient.DeactivateAsync());
        _messageLabel = WinUiPageHelper.SecondaryText(string.Empty);
        _messageLabel.TextWrapping = TextWrapping.Wrap;

        _keyPanel = new StackPanel { Spacing = 6 };
        _keyPanel.Children.Add(WinUiPageHelper.FieldLabel("License key"));
        _keyPanel.Children.Add(_keyBox);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(_activateButton);
        buttons.Children.Add(_trialButton);
        buttons.Children.Add(_deactivateButton);

        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(WinUiPageHelper.SectionTitle("Status"));
        card.Children.Add(_statusText);
        card.Children.Add(_keyPanel);
        card.Children.Add(buttons);
        card.Children.Add(_messageLabel);

        var closeButton = WinUiPageHelper.CloseButton(() => RequestClose?.Invoke(this, EventArgs.Empty));
        Content = WinUiPageHelper.BuildPageShell(header, WinUiPageHelper.ThemedCard(card), WinUiPageHelper.BuildFooter(closeButton));
        RefreshStatus();
    }

    /// <summary>
    /// One line for the saved state: active, trial with days left, trial ended, or not activated.
    /// </summary>
    internal static string DescribeLicenseStatus(LicenseState state) =>
        LicenseStateService.IsActiveLicense(state) ? "Active: this PC has an active license."
        : LicenseStateService.IsActiveTrial(state) ? $"Free trial: {LicenseStateService.GetTrialDaysRemaining(state)} day(s) left."
        : LicenseStateService.HasTrialExpired(state) ? "Trial ended: activate a license key to keep using Custom Quick Chats."
        : "Not activated: enter your license key or start a free trial.";

    private async Task ActivateAsync()
    {
        // Surrounding spaces are dropped, so a key made only of whitespace counts as empty and
        // never reaches the service.
        var key = _keyBox.Text.Trim();
        if (key.Length == 0)
        {
            _messageLabel.Text = "Enter your license key first.";
            return;
        }

        await RunAsync(() => _coordinator.LicenseApiClient.ActivateAsync(key));
    }

    private async Task RunAsync(Func<Task<LicenseApiResult>> call)
    {
        // All three buttons are disabled during a call, so a second request can't start while one
        // is pending.
        _activateButton.IsEnabled = _trialButton.IsEnabled = _deactivateButton.IsEnabled = false;
        _messageLabel.Text = "Contacting the license service…";
        try
        {
            // The progress text stays until the result's Message replaces it.
            _messageLabel.Text = (await call()).Message;
        }
        finally
        {
            // This runs even if the call throws: the buttons come back and the status is read
            // again, because the call may have changed the stored state.
            _activateButton.IsEnabled = _trialButton.IsEnabled = _deactivateButton.IsEnabled = true;
            RefreshStatus();
        }
    }

    private void RefreshStatus()
    {
        // State is loaded fresh on every refresh rather than kept in a field.
        var state = _coordinator.LicenseStateService.Load();
        var active = LicenseStateService.IsActiveLicense(state);
        _statusText.Text = DescribeLicenseStatus(state);
        // With an active license, the key field and Activate are hidden and Deactivate is shown;
        // otherwise the reverse.
        _keyPanel.Visibility = _activateButton.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        _deactivateButton.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        // The trial button shows only while no trial expiry is stored and no license is active.
        // Once a trial has started, it stays hidden even after the trial ends.
        _trialButton.Visibility = state.TrialExpiresUtc is null && !active ? Visibility.Visible : Visibility.Collapsed;
        // Showing or hiding rows changes the page's height, so the window is asked to refit to it.
        WinUiWindowSizer.RequestHeightRefit(this);
    }
}
