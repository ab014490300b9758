/*
 * Builds the Options page in code and moves settings between the settings service and the page's
 * controls. The constructor builds the controls first, then loads the stored settings into them.
 * Each control's change handler calls MarkUnsavedChanges, which compares a pipe-joined snapshot of
 * every control against the snapshot taken at load or save, so the Save button reflects real
 * differences. Saving copies the controls back into a freshly loaded settings object, persists it,
 * tells the coordinator to reload and takes a new snapshot. The chime play buttons preview cues
 * from the current, unsaved slider values scaled by the master slider.
 */
using System.Globalization;
using CustomQuickChats.Core;
using CustomQuickChats.Settings;
using CustomQuickChats.Utilities;
using CustomQuickChats.WinUI.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace CustomQuickChats.WinUI.Views;

public sealed class OptionsPage : Page, IConfirmClosePage
{
    /// <summary>
    /// Value the Reset button writes into the timeout box; it lies inside the 250 to 10000 range
    /// that saving accepts.
    /// </summary>
    private const int DefaultMenuTimeoutMs = 1800;

    private readonly AppCoordinator _coordinator;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Control fields marked null! are assigned by BuildUi before any other method reads them.
    /// </summary>
    private TextBox _menuTimeoutBox = null!;
    private Slider _masterVolumeSlider = null!;
    private TextBlock _masterVolumeLabel = null!;
    private TextBlock _statusLabel = null!;
    private ToggleSwitch _darkThemeToggle = null!;
    private ToggleSwitch _gameSessionCounterToggle = null!;
    /// <summary>
    /// Stays null when the app runs as a dev instance, because the startup section then shows only
    /// text; every use checks for null.
    /// </summary>
    private ToggleSwitch? _launchOnStartupToggle;
    private Button _saveButton = null!;
    private Button _closeButton = null!;
    /// <summary>
    /// True only while LoadValues writes into the controls, so their change handlers neither mark
    /// edits nor apply a theme preview.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Last result of comparing the controls with _loadedSnapshot; it is recomputed on each change
    /// rather than set once on the first edit.
    /// </summary>
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Seven rows in the order AddChimeRow is called, indexes 0 to 6. LoadValues, SaveChangesAsync,
    /// GetSnapshot and the preview methods all address rows by these indexes, so adding or
    /// reordering a row means updating each of them.
    /// </summary>
    private readonly List<ChimeRow> _chimeRows = [];

    /// <summary>
    /// Snapshot string of the controls as last loaded or saved; it is the baseline for
    /// IsDifferentFromLoaded.
    /// </summary>
    private string _loadedSnapshot = string.Empty;
    /// <summary>
    /// Raised by the Close button only after ConfirmDiscardUnsavedChangesAsync returns true; the
    /// host decides what closing means.
    /// </summary>
    public event EventHandler? RequestClose;

    public OptionsPage(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        _settingsService = coordinator.SettingsService;
        // BuildUi must run first: LoadValues writes into the controls and indexes _chimeRows,
        // which BuildChimesSection fills.
        BuildUi();
        LoadValues();
    }

    /// <summary>
    /// Requires both the flag and a fresh snapshot comparison, so an edit that was later undone by
    /// hand does not count as unsaved.
    /// </summary>
    public bool HasUnsavedChanges => _hasUnsavedChanges && IsDifferentFromLoaded();

    public async Task<bool> ConfirmDiscardUnsavedChangesAsync()
    {
        if (!HasUnsavedChanges)
        {
            return true;
        }

        // Asks the user only when there is a real difference; if the user keeps the changes, false
        // is returned and the caller stays on the page.
        var discard = await WinUiPageHelper.ConfirmDiscardUnsavedChangesAsync(XamlRoot, "options changes");
        if (discard)
        {
            // Drop the theme preview: the saved theme stays in force.
            WinUiThemeService.Apply(_settingsService.LoadOrCreate().UseDarkTheme);
        }

        return discard;
    }

    /// <summary>
    /// Assembles header, the four section cards and a footer holding the status text, Save and
    /// Close buttons, then wires the Loaded handler.
    /// </summary>
    private void BuildUi()
    {
        Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"];

        var header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title("Options"),
            WinUiPageHelper.Body("Timing, sound, startup, and appearance settings. Click Save Changes to apply."));

        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(BuildTimingSection());
        content.Children.Add(BuildChimesSection());
        content.Children.Add(BuildStartupSection());
        content.Children.Add(BuildAppearanceSection());

        _statusLabel = WinUiPageHelper.Caption(string.Empty);
        _statusLabel.FontSize = 12;
        _statusLabel.Visibility = Visibility.Collapsed;

        _closeButton = new Button { Content = "Close", MinWidth = 90 };
        // Closing goes through the same discard check the host can call, so a live theme preview
        // is rolled back before RequestClose fires.
        _closeButton.Click += async (_, _) =>
        {
            if (await ConfirmDiscardUnsavedChangesAsync())
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
        };

        _saveButton = WinUiPageHelper.CreateSaveChangesButton();
        _saveButton.Click += async (_, _) => await SaveChangesAsync();

        var footer = WinUiPageHelper.BuildFooter(
            _statusLabel,
            _saveButton,
            _closeButton);

        Content = WinUiPageHelper.BuildPageShell(header, content, footer);

        // Runs on each Loaded event, after the visual tree exists, so focus and pointer handling
        // act on real elements.
        Loaded += (_, _) =>
        {
            WinUiPageHelper.AttachClearTextInputFocusOnPointerPress(this, _closeButton);
            FocusDefaultButtonOnOpen();
        };
    }

    /// <summary>
    /// An empty string collapses the label so the footer takes no space for it.
    /// </summary>
    private void SetStatus(string text)
    {
        _statusLabel.Text = text;
        _statusLabel.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Puts focus on Close when the page opens, with the caret at the start of the timeout box and
    /// no text selected.
    /// </summary>
    private void FocusDefaultButtonOnOpen()
    {
        void FocusClose()
        {
            _menuTimeoutBox.SelectionStart = 0;
            _menuTimeoutBox.SelectionLength = 0;
            _closeButton.Focus(FocusState.Programmatic);
        }

        DispatcherQueue.TryEnqueue(FocusClose);
        // The second, low-priority pass runs after normal-priority work already queued, so Close
        // still ends up focused if that work moved focus first.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, FocusClose);
    }

    private UIElement BuildTimingSection()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Quick Chat Timing"));

        var label = WinUiPageHelper.FieldLabel("First Press Timeout (ms)");
        label.FontSize = 13;
        _menuTimeoutBox = new TextBox
        {
            MinWidth = 100,
            Width = 100,
            MaxWidth = 100,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Center
        };
        WinUiPageHelper.ApplyNumericFieldStyle(_menuTimeoutBox);
        // Typing and the Reset button both go through this handler, since Reset sets Text and
        // raises TextChanged.
        _menuTimeoutBox.TextChanged += (_, _) => MarkUnsavedChanges();

        var resetBtn = new Button
        {
            Content = "Reset",
            MinWidth = 70,
            VerticalAlignment = VerticalAlignment.Center
        };
        resetBtn.Click += (_, _) =>
        {
            _menuTimeoutBox.Text = DefaultMenuTimeoutMs.ToString(CultureInfo.InvariantCulture);
        };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { _menuTimeoutBox, resetBtn }
        };

        var hint = WinUiPageHelper.Body("Time after 1st D-pad press to make 2nd press.");
        hint.FontSize = 12;

        panel.Children.Add(label);
        panel.Children.Add(row);
        panel.Children.Add(hint);
        return WrapCard(panel);
    }

    /// <summary>
    /// Builds the seven chime rows, a divider, then a master row whose grid uses the same five
    /// column widths so its slider lines up under the chime sliders.
    /// </summary>
    private UIElement BuildChimesSection()
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Chimes"));

        AddChimeRow(panel, "Secondary Menu", PreviewSecondaryMenu);
        AddChimeRow(panel, "Enable App", PreviewEnableApp);
        AddChimeRow(panel, "Disable App", PreviewDisableApp);
        AddChimeRow(panel, "Public Mode", PreviewPublicMode);
        AddChimeRow(panel, "Team Mode", PreviewTeamMode);
        AddChimeRow(panel, "Party Mode", PreviewPartyMode);
        AddChimeRow(panel, "Preset Switch", PreviewPresetSwitch);

        panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 6, 0, 4),
            Background = (Brush)Application.Current.Resources["CqcBorderBrush"]
        });

        // Columns 0 and 1 are left empty here; in chime rows they hold the play button and the
        // enable toggle.
        var masterGrid = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 1) };
        masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        masterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        var masterLabel = WinUiPageHelper.FieldLabel("Master volume");
        masterLabel.FontSize = 13;
        _masterVolumeSlider = CreatePercentSlider();
        _masterVolumeLabel = CreatePercentValueLabel();
        WirePercentSliderInput(_masterVolumeSlider, _masterVolumeLabel, "Master volume");
        Grid.SetColumn(masterLabel, 2);
        Grid.SetColumn(_masterVolumeSlider, 3);
        Grid.SetColumn(_masterVolumeLabel, 4);
        masterGrid.Children.Add(masterLabel);
        masterGrid.Children.Add(_masterVolumeSlider);
        masterGrid.Children.Add(_masterVolumeLabel);
        panel.Children.Add(masterGrid);

        return WrapCard(panel);
    }

    /// <summary>
    /// Builds one five-column row (play, enable toggle, name, volume slider, percent text) and
    /// records its controls in _chimeRows.
    /// </summary>
    private void AddChimeRow(StackPanel parent, string labelText, Action previewAction)
    {
        var row = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 1) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        var playButton = new Button
        {
            Content = "▶",
            Width = 26,
            Height = 24,
            Padding = new Thickness(0),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Previews play even when the row's toggle is off; only a zero effective volume stops
        // them.
        playButton.Click += (_, _) => previewAction();

        var toggle = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            MinWidth = 40,
            MinHeight = 24
        };
        toggle.Toggled += (_, _) => MarkUnsavedChanges();

        var label = WinUiPageHelper.FieldLabel(labelText);
        label.FontSize = 13;

        var volumeSlider = CreatePercentSlider();
        var valueLabel = CreatePercentValueLabel();
        WirePercentSliderInput(volumeSlider, valueLabel, labelText + " volume");

        Grid.SetColumn(playButton, 0);
        Grid.SetColumn(toggle, 1);
        Grid.SetColumn(label, 2);
        Grid.SetColumn(volumeSlider, 3);
        Grid.SetColumn(valueLabel, 4);
        row.Children.Add(playButton);
        row.Children.Add(toggle);
        row.Children.Add(label);
        row.Children.Add(volumeSlider);
        row.Children.Add(valueLabel);
        parent.Children.Add(row);
        // The row's index in _chimeRows is fixed by call order in BuildChimesSection.
        _chimeRows.Add(new ChimeRow(toggle, volumeSlider, valueLabel));
    }

    private UIElement BuildStartupSection()
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Startup"));

        // A dev instance gets a note instead of a toggle, so _launchOnStartupToggle stays null and
        // the startup setting is never written from this copy.
        if (AppLaunchMode.IsDevInstance)
        {
            panel.Children.Add(WinUiPageHelper.Body(
                "Windows startup is managed by your installed Custom Quick Chats app. Open Options in the installed copy to change this setting."));
            return WrapCard(panel);
        }

        _launchOnStartupToggle = new ToggleSwitch
        {
            Header = "Open Custom Quick Chats when Windows starts",
            MinHeight = 28
        };
        _launchOnStartupToggle.Toggled += (_, _) => MarkUnsavedChanges();

        panel.Children.Add(_launchOnStartupToggle);
        return WrapCard(panel);
    }

    private UIElement BuildAppearanceSection()
    {
        var panel = new StackPanel { Spacing = 2 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Appearance"));

        _darkThemeToggle = new ToggleSwitch
        {
            Header = "Use dark theme",
            MinHeight = 28
        };
        // Applies the theme at once as a preview, but not during LoadValues, which would otherwise
        // re-apply the stored theme for no reason.
        _darkThemeToggle.Toggled += (_, _) =>
        {
            if (!_isLoading)
            {
                WinUiThemeService.Apply(_darkThemeToggle.IsOn);
            }

            MarkUnsavedChanges();
        };

        _gameSessionCounterToggle = new ToggleSwitch
        {
            Header = "Show win/loss session counter on overlay",
            MinHeight = 28
        };
        _gameSessionCounterToggle.Toggled += (_, _) => MarkUnsavedChanges();

        panel.Children.Add(_darkThemeToggle);
        panel.Children.Add(_gameSessionCounterToggle);
        return WrapCard(panel);
    }

    /// <summary>
    /// Copies stored settings into the controls under _isLoading, then records the baseline
    /// snapshot and clears the unsaved state; the finally block resets _isLoading even if loading
    /// throws.
    /// </summary>
    private void LoadValues()
    {
        _isLoading = true;
        try
        {
            var settings = _settingsService.LoadOrCreate();
            // Out-of-range stored values are shown clamped, for example 100 shows as 250. The
            // snapshot is taken from the clamped text, so this is not marked as a change, yet
            // saving writes 250.
            _menuTimeoutBox.Text = Math.Clamp(settings.MenuTimeoutMs, 250, 10000).ToString(CultureInfo.InvariantCulture);
            var chimeEnabled = new[]
            {
                settings.PlaySecondaryMenuSound,
                settings.PlayQuickChatsEnabledSound,
                settings.PlayQuickChatsDisabledSound,
                settings.PlayPublicChatModeSound,
                settings.PlayTeamChatModeSound,
                settings.PlayPartyChatModeSound,
                settings.PlayPresetSwitchSound
            };
            var chimeVolumes = new[]
            {
                settings.SoundSecondaryMenuVolumePercent,
                settings.SoundQuickChatsEnabledVolumePercent,
                settings.SoundQuickChatsDisabledVolumePercent,
                settings.SoundPublicChatModeVolumePercent,
                settings.SoundTeamChatModeVolumePercent,
                settings.SoundPartyChatModeVolumePercent,
                settings.SoundPresetSwitchVolumePercent
            };
            // Both arrays follow the AddChimeRow order, so index i of each array belongs to row i.
            for (var i = 0; i < _chimeRows.Count; i++)
            {
                _chimeRows[i].EnabledToggle.IsOn = chimeEnabled[i];
                _chimeRows[i].VolumeSlider.Value = Math.Clamp(chimeVolumes[i], 0, 100);
                _chimeRows[i].ValueLabel.Text = $"{chimeVolumes[i]}%";
            }
            _masterVolumeSlider.Value = Math.Clamp(settings.SoundMasterVolumePercent, 0, 100);
            _masterVolumeLabel.Text = $"{settings.SoundMasterVolumePercent}%";
            _darkThemeToggle.IsOn = settings.UseDarkTheme;
            _gameSessionCounterToggle.IsOn = settings.GameSessionCounterEnabled;
            if (_launchOnStartupToggle is not null)
            {
                _launchOnStartupToggle.IsOn = settings.LaunchOnWindowsStartup;
            }

            // Taken after every control is set, so later comparisons start from exactly what the
            // user sees.
            _loadedSnapshot = GetSnapshot();
            _hasUnsavedChanges = false;
            WinUiPageHelper.UpdateSaveChangesButton(_saveButton, hasUnsavedChanges: false);
            SetStatus(string.Empty);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Rejects an invalid timeout before touching settings, then writes every control back,
    /// persists, reloads the coordinator and reports the result in a dialog.
    /// </summary>
    private async Task SaveChangesAsync()
    {
        if (!TryReadPendingMenuTimeout(out var timeout))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "First Press Timeout must be between 250 and 10000.",
                "Custom Quick Chats");
            _menuTimeoutBox.Focus(FocusState.Programmatic);
            return;
        }

        // Loads a fresh settings object so any fields this page does not show keep their stored
        // values.
        var settings = _settingsService.LoadOrCreate();
        settings.MenuTimeoutMs = timeout;
        settings.PlaySecondaryMenuSound = _chimeRows[0].EnabledToggle.IsOn;
        settings.PlayQuickChatsEnabledSound = _chimeRows[1].EnabledToggle.IsOn;
        settings.PlayQuickChatsDisabledSound = _chimeRows[2].EnabledToggle.IsOn;
        settings.PlayPublicChatModeSound = _chimeRows[3].EnabledToggle.IsOn;
        settings.PlayTeamChatModeSound = _chimeRows[4].EnabledToggle.IsOn;
        settings.PlayPartyChatModeSound = _chimeRows[5].EnabledToggle.IsOn;
        settings.PlayPresetSwitchSound = _chimeRows[6].EnabledToggle.IsOn;
        // The combined toggle flags are on when either of their separate cues is on, for example
        // Enable on and Disable off gives true.
        settings.PlayQuickChatsEnabledToggleSound = settings.PlayQuickChatsEnabledSound || settings.PlayQuickChatsDisabledSound;
        settings.PlayChatModeToggleSound = settings.PlayPublicChatModeSound || settings.PlayTeamChatModeSound || settings.PlayPartyChatModeSound;
        settings.SoundMasterVolumePercent = (int)_masterVolumeSlider.Value;
        settings.SoundSecondaryMenuVolumePercent = (int)_chimeRows[0].VolumeSlider.Value;
        settings.SoundQuickChatsEnabledVolumePercent = (int)_chimeRows[1].VolumeSlider.Value;
        settings.SoundQuickChatsDisabledVolumePercent = (int)_chimeRows[2].VolumeSlider.Value;
        settings.SoundPublicChatModeVolumePercent = (int)_chimeRows[3].VolumeSlider.Value;
        settings.SoundTeamChatModeVolumePercent = (int)_chimeRows[4].VolumeSlider.Value;
        settings.SoundPartyChatModeVolumePercent = (int)_chimeRows[5].VolumeSlider.Value;
        settings.SoundPresetSwitchVolumePercent = (int)_chimeRows[6].VolumeSlider.Value;
        // Combined volumes take the loudest part: Enable 40 and Disable 70 give 70; Public 30,
        // Team 50 and Party 80 give 80.
        settings.SoundQuickChatsEnabledToggleVolumePercent = Math.Max(settings.SoundQuickChatsEnabledVolumePercent, settings.SoundQuickChatsDisabledVolumePercent);
        settings.SoundChatModeToggleVolumePercent = Math.Max(settings.SoundPublicChatModeVolumePercent, Math.Max(settings.SoundTeamChatModeVolumePercent, settings.SoundPartyChatModeVolumePercent));
        settings.UseDarkTheme = _darkThemeToggle.IsOn;
        settings.GameSessionCounterEnabled = _gameSessionCounterToggle.IsOn;
        if (_launchOnStartupToggle is not null)
        {
            settings.LaunchOnWindowsStartup = _launchOnStartupToggle.IsOn;
        }

        // Save comes before ReloadSettings so the coordinator reloads the values just written.
        _settingsService.Save(settings);
        _coordinator.ReloadSettings();
        WinUiThemeService.ApplyFromSettings(settings.UseDarkTheme);
        // The baseline is reset before the dialogs are awaited, so closing the page while a dialog
        // is open does not report unsaved changes.
        _loadedSnapshot = GetSnapshot();
        _hasUnsavedChanges = false;
        WinUiPageHelper.UpdateSaveChangesButton(_saveButton, hasUnsavedChanges: false);
        SetStatus(string.Empty);

        // A stored startup flag that differs from the actual Windows startup state after saving is
        // reported as a failed update; the settings stay saved either way.
        if (_launchOnStartupToggle is not null &&
            settings.LaunchOnWindowsStartup != WindowsStartupLaunchService.IsEnabled())
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Options saved, but Windows startup could not be updated. Try again or check permissions.",
                "Custom Quick Chats");
            return;
        }

        await WinUiPageHelper.ShowMessageAsync(
            XamlRoot,
            "Options saved.",
            "Custom Quick Chats");
    }

    /// <summary>
    /// Parses the trimmed text as an invariant integer: "abc" fails, " 9999 " passes, "10001"
    /// parses but returns false. timeoutMs holds the parsed value even when the range check fails.
    /// </summary>
    private bool TryReadPendingMenuTimeout(out int timeoutMs)
    {
        timeoutMs = 0;
        if (!int.TryParse(_menuTimeoutBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
        {
            return false;
        }

        timeoutMs = parsed;
        return timeoutMs is >= 250 and <= 10000;
    }

    /// <summary>
    /// Uses the louder preview volume from GetSecondaryMenuPreviewVolume instead of the plain
    /// effective volume.
    /// </summary>
    private void PreviewSecondaryMenu()
    {
        var effective = GetSecondaryMenuPreviewVolume();
        if (effective <= 0)
        {
            SetStatus("Secondary Menu preview skipped because effective volume is 0%.");
            return;
        }

        SoundCuePlayer.PlaySecondaryMenu(effective);
        SetStatus($"Previewed Secondary Menu at effective volume {effective}%.");
    }

    /// <summary>
    /// Enable App and Disable App share PreviewChime and the same cue method, which gets true for
    /// row 1 and false for row 2.
    /// </summary>
    private void PreviewEnableApp()
    {
        PreviewChime(_chimeRows[1].VolumeSlider.Value, enabled: true, label: "Enable App");
    }

    private void PreviewDisableApp()
    {
        PreviewChime(_chimeRows[2].VolumeSlider.Value, enabled: false, label: "Disable App");
    }

    private void PreviewPublicMode()
    {
        PreviewChatMode("Public", _chimeRows[3].VolumeSlider.Value);
    }

    private void PreviewTeamMode()
    {
        PreviewChatMode("Team", _chimeRows[4].VolumeSlider.Value);
    }

    private void PreviewPartyMode()
    {
        PreviewChatMode("Party", _chimeRows[5].VolumeSlider.Value);
    }

    private void PreviewPresetSwitch()
    {
        var effective = GetEffectiveVolume((int)_chimeRows[6].VolumeSlider.Value);
        if (effective <= 0)
        {
            SetStatus("Preset Switch preview skipped because effective volume is 0%.");
            return;
        }

        SoundCuePlayer.PlayPresetSwitch(effective);
        SetStatus($"Previewed Preset Switch at effective volume {effective}%.");
    }

    /// <summary>
    /// Scales the row's current slider value by the master slider and skips playback with a status
    /// note when the result is 0.
    /// </summary>
    private void PreviewChime(double chimeVolume, bool enabled, string label)
    {
        var effective = GetEffectiveVolume((int)chimeVolume);
        if (effective <= 0)
        {
            SetStatus(label + " preview skipped because effective volume is 0%.");
            return;
        }

        SoundCuePlayer.PlayQuickChatsEnabled(enabled, effective);
        SetStatus($"Previewed {label} at effective volume {effective}%.");
    }

    /// <summary>
    /// Passes the mode word ("Public", "Team" or "Party") to the cue player and reuses it in the
    /// status text.
    /// </summary>
    private void PreviewChatMode(string mode, double chimeVolume)
    {
        var effective = GetEffectiveVolume((int)chimeVolume);
        if (effective <= 0)
        {
            SetStatus(mode + " Mode preview skipped because effective volume is 0%.");
            return;
        }

        SoundCuePlayer.PlayChatMode(mode, effective);
        SetStatus($"Previewed {mode} Mode at effective volume {effective}%.");
    }

    /// <summary>
    /// Multiplies the two percentages after clamping each to 0 to 100. Master 80 and chime 50 give
    /// 40. Math.Round rounds halves to even, so master 5 and chime 50 give 2.5, which becomes 2,
    /// and master 1 and chime 50 give 0, so the preview is skipped.
    /// </summary>
    private int GetEffectiveVolume(int chimeVolumePercent)
    {
        var master = (int)Math.Clamp(_masterVolumeSlider.Value, 0d, 100d);
        var chime = Math.Clamp(chimeVolumePercent, 0, 100);
        if (master <= 0 || chime <= 0)
        {
            return 0;
        }

        return Math.Clamp((int)Math.Round(master * (chime / 100.0)), 0, 100);
    }

    private int GetSecondaryMenuPreviewVolume()
    {
        var effective = GetEffectiveVolume((int)_chimeRows[0].VolumeSlider.Value);
        if (effective <= 0)
        {
            return 0;
        }

        // Scales the effective volume by 1.8, so 50 becomes 90 and 100 becomes 180; with effective
        // volume at most 100, the result never passes 180.
        return Math.Clamp((int)Math.Round(effective * 1.8), 0, 220);
    }

    /// <summary>
    /// Called by every control's change handler; it does nothing while loading, so LoadValues does
    /// not mark its own writes as edits.
    /// </summary>
    private void MarkUnsavedChanges()
    {
        if (_isLoading)
        {
            return;
        }

        // A full comparison rather than setting true means reverting a control by hand clears the
        // flag and resets the Save button.
        _hasUnsavedChanges = IsDifferentFromLoaded();
        WinUiPageHelper.UpdateSaveChangesButton(_saveButton, _hasUnsavedChanges);
    }

    private bool IsDifferentFromLoaded()
    {
        return !string.Equals(_loadedSnapshot, GetSnapshot(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins every saved control value in a fixed order. Booleans become "True" or "False" and
    /// slider values are truncated to integers, matching the casts used when saving. A missing
    /// startup toggle always counts as "False", so it never differs.
    /// </summary>
    private string GetSnapshot()
    {
        const string sep = "|";
        return string.Join(sep, [
            _menuTimeoutBox.Text.Trim(),
            _chimeRows[0].EnabledToggle.IsOn.ToString(),
            _chimeRows[1].EnabledToggle.IsOn.ToString(),
            _chimeRows[2].EnabledToggle.IsOn.ToString(),
            _chimeRows[3].EnabledToggle.IsOn.ToString(),
            _chimeRows[4].EnabledToggle.IsOn.ToString(),
            _chimeRows[5].EnabledToggle.IsOn.ToString(),
            _chimeRows[6].EnabledToggle.IsOn.ToString(),
            ((int)_masterVolumeSlider.Value).ToString(),
            ((int)_chimeRows[0].VolumeSlider.Value).ToString(),
            ((int)_chimeRows[1].VolumeSlider.Value).ToString(),
            ((int)_chimeRows[2].VolumeSlider.Value).ToString(),
            ((int)_chimeRows[3].VolumeSlider.Value).ToString(),
            ((int)_chimeRows[4].VolumeSlider.Value).ToString(),
            ((int)_chimeRows[5].VolumeSlider.Value).ToString(),
            ((int)_chimeRows[6].VolumeSlider.Value).ToString(),
            _darkThemeToggle.IsOn.ToString(),
            _gameSessionCounterToggle.IsOn.ToString(),
            (_launchOnStartupToggle?.IsOn ?? false).ToString()
        ]);
    }

    /// <summary>
    /// Holds one chime row's toggle, slider and percent text so other methods can reach them by
    /// index.
    /// </summary>
    private sealed class ChimeRow(ToggleSwitch enabledToggle, Slider volumeSlider, TextBlock valueLabel)
    {
        public ToggleSwitch EnabledToggle { get; } = enabledToggle;
        public Slider VolumeSlider { get; } = volumeSlider;
        public TextBlock ValueLabel { get; } = valueLabel;
    }

    /// <summary>
    /// Range 0 to 100 in whole steps. A NaN width leaves the slider unsized so it stretches to fill
    /// the star column of its row.
    /// </summary>
    private static Slider CreatePercentSlider()
    {
        return new Slider
        {
            Minimum = 0,
            Maximum = 100,
            StepFrequency = 1,
            Width = double.NaN,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static TextBlock CreatePercentValueLabel()
    {
        var label = WinUiPageHelper.SecondaryText(string.Empty);
        label.HorizontalAlignment = HorizontalAlignment.Right;
        label.FontSize = 12;
        return label;
    }

    /// <summary>
    /// Keeps the percent text in step with the slider and lets a double-tap on the slider or its
    /// text open a typed-value prompt. ApplyValue also runs once now, so the text shows the
    /// slider's starting value before any settings load.
    /// </summary>
    private void WirePercentSliderInput(Slider slider, TextBlock valueLabel, string promptTitle)
    {
        void ApplyValue()
        {
            valueLabel.Text = $"{(int)Math.Round(slider.Value)}%";
        }

        // Every value change, from dragging, from LoadValues or from the prompt, updates the text;
        // MarkUnsavedChanges then ignores the changes made while loading.
        slider.ValueChanged += (_, _) =>
        {
            ApplyValue();
            MarkUnsavedChanges();
        };

        slider.DoubleTapped += async (_, _) => await PromptPercentValueAsync(slider, promptTitle);
        valueLabel.DoubleTapped += async (_, _) => await PromptPercentValueAsync(slider, promptTitle);
        ApplyValue();
    }

    /// <summary>
    /// Opens a prompt filled with the current whole percent and applies a valid entry to the
    /// slider.
    /// </summary>
    private async Task PromptPercentValueAsync(Slider slider, string promptTitle)
    {
        var current = ((int)Math.Round(slider.Value)).ToString(CultureInfo.InvariantCulture);
        var input = await WinUiDialogHelper.PromptTextAsync(
            XamlRoot,
            promptTitle,
            "Apply",
            "Cancel",
            current,
            "0-100");

        // A null result means the dialog gave no input; the slider and status stay as they are.
        if (input is null)
        {
            return;
        }

        // Accepts a trailing percent sign with spaces around it: " 75 % " becomes "75 %", then "75
        // ", then "75". Anything not a whole number from 0 to 100 leaves the slider unchanged and
        // shows a status message.
        var trimmed = input.Trim().TrimEnd('%').Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ||
            parsed is < 0 or > 100)
        {
            SetStatus("Volume must be a whole number from 0 to 100.");
            return;
        }

        // Setting Value raises ValueChanged, which updates the percent text and the unsaved state.
        slider.Value = parsed;
        SetStatus(string.Empty);
    }

    /// <summary>
    /// Every section goes through this one helper, so all four cards share the same themed look.
    /// </summary>
    private static Border WrapCard(UIElement child)
    {
        return WinUiPageHelper.ThemedCard(child);
    }
}
