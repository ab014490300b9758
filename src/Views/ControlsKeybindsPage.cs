/*
 * Edits the binding settings on a working copy held in ControlsKeybindsSettingsEditor and writes
 * them back only when the user saves. Each row pairs a text field with Listen and Clear buttons.
 * Keyboard rows capture through KeyboardListenService; controller and D-pad rows capture through a
 * DispatcherTimer that polls ControllerButtonCapture. Only one listen runs at a time, because
 * BeginListen calls StopListening first, which cancels the hook, stops polling and restores the
 * previous field's text. Unsaved changes are found by comparing the editor's JSON serialization
 * with a snapshot taken at load and at each save.
 */
using System.Text.Json;
using CustomQuickChats.Core;
using CustomQuickChats.Input;
using CustomQuickChats.Settings;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Controls / Keybinds: App Controls, Chat Controls and Game Session Counter bindings, saved together.
/// </summary>
public sealed class ControlsKeybindsPage : Page, IConfirmClosePage
{
    private readonly AppCoordinator _coordinator;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Working copy of the bindings, loaded once in the constructor; the settings file is untouched
    /// until SaveChanges.
    /// </summary>
    private readonly ControlsKeybindsSettingsEditor _editor = new();
    private readonly KeyboardListenService _keyboardListen = new();
    private readonly ControllerButtonCapture _controllerCapture = new();
    /// <summary>
    /// At 50 ms the timer reads all four controller slots about 20 times a second while a
    /// controller listen runs.
    /// </summary>
    private readonly DispatcherTimer _controllerTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly CqcSegmentedTabs _tabs = new(attachedToCard: true);
    private readonly TextBlock _statusLabel;
    private readonly Button _saveButton;
    /// <summary>
    /// JSON of the editor at load or at the last save; HasUnsavedChanges compares the current
    /// snapshot with it ordinally.
    /// </summary>
    private string _savedSnapshot;

    /// <summary>
    /// Field that currently shows a listen prompt, or null when none does. _listeningOriginal holds
    /// its text from before the prompt, and StopListening or a cancel puts that text back.
    /// </summary>
    private TextBox? _listeningField;
    private string _listeningOriginal = string.Empty;
    /// <summary>
    /// Non-null only while a controller listen runs; it returns true once it has stored a binding.
    /// </summary>
    private Func<bool>? _controllerPoll;

    public event EventHandler? RequestClose;

    public ControlsKeybindsPage(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        _settingsService = coordinator.SettingsService;
        _editor.LoadFrom(_settingsService.LoadOrCreate());
        // The snapshot is taken right after LoadFrom, so a freshly opened page reports no unsaved
        // changes.
        _savedSnapshot = GetSnapshot();

        // On a capture, _listeningField is cleared before StopListening; otherwise StopListening
        // would overwrite the new binding text with the original.
        _controllerTimer.Tick += (_, _) =>
        {
            if (_controllerPoll?.Invoke() == true)
            {
                _listeningField = null;
                StopListening();
            }
        };
        // Keyboard listens report their active state through these events; controller listens set
        // the same coordinator flag directly in BeginControllerListen and StopListening.
        _keyboardListen.ListenStarted += (_, _) => _coordinator.SetControlsBindingListenActive(true);
        _keyboardListen.ListenFinished += (_, _) => _coordinator.SetControlsBindingListenActive(false);
        // Ending any listen and disposing the service on unload removes the low-level hook, so it
        // does not outlive the page.
        Unloaded += (_, _) =>
        {
            StopListening();
            _keyboardListen.Dispose();
        };

        _statusLabel = WinUiPageHelper.Caption(string.Empty);
        _saveButton = WinUiPageHelper.CreateSaveChangesButton();
        _saveButton.Click += (_, _) => SaveChanges();

        Background = (Brush)Application.Current.Resources["CqcBackgroundBrush"];
        var header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title("Controls / Keybinds"),
            WinUiPageHelper.Body("Press Listen, then the key or controller button to bind. Click Save Changes to apply."));

        _tabs.AddTab("App Controls", BuildAppControlsTab());
        _tabs.AddTab("Chat Controls", BuildChatControlsTab());
        _tabs.AddTab("Game Session Counter", BuildGameSessionCounterTab());
        // Changing tabs cancels a listen, so a prompt is never left on a hidden tab, and refits
        // the window height to the new tab.
        _tabs.SelectionChanged += (_, _) =>
        {
            StopListening();
            WinUiWindowSizer.RequestHeightRefit(this);
        };

        var closeButton = new Button { Content = "Close", MinWidth = 90 };
        // The discard prompt appears only when there are unsaved changes; closing itself is left
        // to whoever handles RequestClose.
        closeButton.Click += async (_, _) =>
        {
            if (await ConfirmDiscardUnsavedChangesAsync())
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
            }
        };

        Content = WinUiPageHelper.BuildPageShell(
            header,
            _tabs,
            WinUiPageHelper.BuildFooter(_statusLabel, _saveButton, closeButton));
        WinUiPageHelper.UpdateSaveChangesButton(_saveButton, hasUnsavedChanges: false);
    }

    /// <summary>
    /// Because serialized values are compared, changing a binding and then changing it back counts
    /// as no change.
    /// </summary>
    public bool HasUnsavedChanges => !string.Equals(_savedSnapshot, GetSnapshot(), StringComparison.Ordinal);

    public Task<bool> ConfirmDiscardUnsavedChangesAsync()
    {
        if (!HasUnsavedChanges)
        {
            return Task.FromResult(true);
        }

        // The dialog needs the page's XamlRoot, so this is only valid while the page is in a
        // window.
        return WinUiPageHelper.ConfirmDiscardUnsavedChangesAsync(XamlRoot, "controls / keybinds changes");
    }

    /// <summary>
    /// Shows the tab at <paramref name="index"/> (0 App Controls, 1 Chat Controls, 2 Game Session Counter).
    /// </summary>
    public void SelectMainTab(int index) => _tabs.SelectedIndex = index;

    private UIElement BuildAppControlsTab()
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Controller"));
        // Secondary Menu uses the activation combo, which offers Hold, while the other rows use
        // click-count combos. Its setter is wrapped in Tracked here because CreateActivationCombo
        // is called directly, whereas ClickCountCombo wraps its setter itself.
        panel.Children.Add(SetupWizardPage.CreateCompactBindRowsPanel(
            ControllerRow("Secondary Menu", () => _editor.SecondaryMenu, v => _editor.SecondaryMenu = v,
                SetupWizardPage.CreateActivationCombo(() => _editor.ControllerSecondaryMenuActivationCount, Tracked<int>(v => _editor.ControllerSecondaryMenuActivationCount = v))),
            ControllerRow("Enable/Disable App", () => _editor.EnableDisable, v => _editor.EnableDisable = v,
                ClickCountCombo(() => _editor.ControllerQuickChatsEnabledToggleClickCount, v => _editor.ControllerQuickChatsEnabledToggleClickCount = v)),
            ControllerRow("Chat Type Toggle", () => _editor.ChatModeToggle, v => _editor.ChatModeToggle = v,
                ClickCountCombo(() => _editor.ControllerChatModeToggleClickCount, v => _editor.ControllerChatModeToggleClickCount = v)),
            ControllerRow("Cycle Preset", () => _editor.PresetCycle, v => _editor.PresetCycle = v,
                ClickCountCombo(() => _editor.ControllerPresetCycleClickCount, v => _editor.ControllerPresetCycleClickCount = v)),
            ControllerRow("Next Preset", () => _editor.PresetNext, v => _editor.PresetNext = v,
                ClickCountCombo(() => _editor.ControllerPresetNextClickCount, v => _editor.ControllerPresetNextClickCount = v)),
            ControllerRow("Previous Preset", () => _editor.PresetPrevious, v => _editor.PresetPrevious = v,
                ClickCountCombo(() => _editor.ControllerPresetPreviousClickCount, v => _editor.ControllerPresetPreviousClickCount = v))));

        panel.Children.Add(WinUiPageHelper.SectionTitle("Keyboard"));
        panel.Children.Add(SetupWizardPage.CreateCompactBindRowsPanel(
            KeyboardRow("Secondary Menu", () => _editor.SecondaryMenuHotkey, v => _editor.SecondaryMenuHotkey = v,
                SetupWizardPage.CreateActivationCombo(() => _editor.SecondaryMenuActivationCount, Tracked<int>(v => _editor.SecondaryMenuActivationCount = v))),
            KeyboardRow("Enable/Disable App", () => _editor.QuickChatsToggleHotkey, v => _editor.QuickChatsToggleHotkey = v,
                ClickCountCombo(() => _editor.QuickChatsEnabledToggleClickCount, v => _editor.QuickChatsEnabledToggleClickCount = v)),
            KeyboardRow("Chat Type Toggle", () => _editor.ChatModeToggleHotkey, v => _editor.ChatModeToggleHotkey = v,
                ClickCountCombo(() => _editor.ChatModeToggleClickCount, v => _editor.ChatModeToggleClickCount = v)),
            KeyboardRow("Cycle Preset", () => _editor.PresetCycleHotkey, v => _editor.PresetCycleHotkey = v,
                ClickCountCombo(() => _editor.PresetCycleClickCount, v => _editor.PresetCycleClickCount = v)),
            KeyboardRow("Next Preset", () => _editor.PresetNextHotkey, v => _editor.PresetNextHotkey = v,
                ClickCountCombo(() => _editor.PresetNextHotkeyClickCount, v => _editor.PresetNextHotkeyClickCount = v)),
            KeyboardRow("Previous Preset", () => _editor.PresetPreviousHotkey, v => _editor.PresetPreviousHotkey = v,
                ClickCountCombo(() => _editor.PresetPreviousHotkeyClickCount, v => _editor.PresetPreviousHotkeyClickCount = v))));
        panel.Children.Add(WinUiPageHelper.Caption("Presses can be set to Hold (Secondary Menu only), Single Press, Double Press, or Triple Press."));
        return panel;
    }

    private UIElement BuildChatControlsTab()
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Chat Keys"));
        panel.Children.Add(WinUiPageHelper.Caption("Match your in-game chat keys. The toggle includes a chat type in the Chat Type Toggle cycle; at least one stays on."));
        // The toggles in the right column choose which chat types the Chat Type Toggle cycles
        // through; CycleToggle enforces that at least one stays on.
        panel.Children.Add(SetupWizardPage.CreateCompactBindRowsPanel(
            KeyboardRow("Public chat key", () => _editor.PublicChatKey, v => _editor.PublicChatKey = v,
                CycleToggle(_editor.EnablePublicChatType, v => _editor.EnablePublicChatType = v)),
            KeyboardRow("Team chat key", () => _editor.TeamChatKey, v => _editor.TeamChatKey = v,
                CycleToggle(_editor.EnableTeamChatType, v => _editor.EnableTeamChatType = v)),
            KeyboardRow("Party chat key", () => _editor.PartyChatKey, v => _editor.PartyChatKey = v,
                CycleToggle(_editor.EnablePartyChatType, v => _editor.EnablePartyChatType = v))));

        panel.Children.Add(WinUiPageHelper.SectionTitle("Controller Triggers"));
        panel.Children.Add(SetupWizardPage.CreateCompactBindRowsPanel(
            DpadRow("Up", () => _editor.DpadUpButtonNumber, v => _editor.DpadUpButtonNumber = v),
            DpadRow("Left", () => _editor.DpadLeftButtonNumber, v => _editor.DpadLeftButtonNumber = v),
            DpadRow("Right", () => _editor.DpadRightButtonNumber, v => _editor.DpadRightButtonNumber = v),
            DpadRow("Down", () => _editor.DpadDownButtonNumber, v => _editor.DpadDownButtonNumber = v)));

        panel.Children.Add(WinUiPageHelper.SectionTitle("Keyboard Triggers"));
        panel.Children.Add(SetupWizardPage.CreateCompactBindRowsPanel(
            KeyboardRow("Up key", () => _editor.DpadUpKeyboardKey, v => _editor.DpadUpKeyboardKey = v),
            KeyboardRow("Left key", () => _editor.DpadLeftKeyboardKey, v => _editor.DpadLeftKeyboardKey = v),
            KeyboardRow("Right key", () => _editor.DpadRightKeyboardKey, v => _editor.DpadRightKeyboardKey = v),
            KeyboardRow("Down key", () => _editor.DpadDownKeyboardKey, v => _editor.DpadDownKeyboardKey = v)));
        return panel;
    }

    private UIElement BuildGameSessionCounterTab()
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(WinUiPageHelper.SectionTitle("Game Session Counter"));
        panel.Children.Add(WinUiPageHelper.Caption("Unlock arms the win/loss counter on the overlay; Commit applies your entry."));
        panel.Children.Add(SetupWizardPage.CreateCompactBindRowsPanel(
            KeyboardRow("Unlock", () => _editor.GameSessionCounterUnlockHotkey, v => _editor.GameSessionCounterUnlockHotkey = v),
            KeyboardRow("Commit", () => _editor.GameSessionCounterCommitHotkey, v => _editor.GameSessionCounterCommitHotkey = v)));
        return panel;
    }

    /// <summary>
    /// Builds one keyboard binding row. The setter is wrapped in Tracked, so both captures and
    /// Clear update the Save button.
    /// </summary>
    private UIElement KeyboardRow(string label, Func<string> getter, Action<string> setter, FrameworkElement? rightColumn = null)
    {
        var set = Tracked(setter);
        var field = SetupWizardPage.CreateBindingField(getter());
        var listen = SetupWizardPage.CreateListenButton();
        listen.Click += (_, _) =>
        {
            // BeginListen has to run before the hook starts: it cancels any earlier listen and
            // records this field's text as the original.
            BeginListen(field, "Press key...", $"Listening for {label}... press a key (Esc cancels).");
            _keyboardListen.BeginListen(
                binding =>
                {
                    // The binding is stored even if another row has taken the prompt since; the
                    // field is released only if it is still this one.
                    if (_listeningField == field)
                    {
                        _listeningField = null;
                    }

                    set(binding);
                    field.Text = binding;
                    SetStatus($"{label} set to {binding}.");
                },
                () =>
                {
                    // A cancel restores the text only while this row still owns the listen. When
                    // StopListening cancels the hook, this runs first and restores the field, so
                    // StopListening then finds nothing left to restore. A failed hook install also
                    // arrives here at once.
                    if (_listeningField == field)
                    {
                        field.Text = _listeningOriginal;
                        _listeningField = null;
                        SetStatus(string.Empty);
                    }
                });
        };

        return SetupWizardPage.BindingRow(label, listen, ClearButton(label, field, () => set("None")), field, rightColumn, compactVerticalSpacing: true);
    }

    private UIElement ControllerRow(
        string label,
        Func<ControllerBindingState> getter,
        Action<ControllerBindingState> setter,
        FrameworkElement pressModeColumn)
    {
        var set = Tracked(setter);
        // Shows the stored controller binding in the text formatted by the editor helper.
        var field = SetupWizardPage.CreateBindingField(ControlsKeybindsSettingsEditor.FormatControllerBinding(getter()));
        var listen = SetupWizardPage.CreateListenButton();
        listen.Click += (_, _) => BeginControllerListen(field, label, () =>
        {
            // Returns false until a button is newly pressed since the baseline, so the timer keeps
            // polling.
            if (!_controllerCapture.TryDetect(out var binding))
            {
                return false;
            }

            set(binding);
            field.Text = ControlsKeybindsSettingsEditor.FormatControllerBinding(binding);
            SetStatus($"{label} set to {field.Text}.");
            return true;
        });

        var clear = ClearButton(label, field, () => set(ControllerBindingState.None()));
        return SetupWizardPage.BindingRow(label, listen, clear, field, pressModeColumn, compactVerticalSpacing: true);
    }

    private UIElement DpadRow(string direction, Func<int> getter, Action<int> setter)
    {
        var label = $"{direction} Direction";
        var set = Tracked(setter);
        // D-pad triggers store a button number, and Clear stores -1. The capture accepts any
        // non-D-pad button or the D-pad in this row's own direction.
        var field = SetupWizardPage.CreateBindingField(ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(getter(), direction));
        var listen = SetupWizardPage.CreateListenButton();
        listen.Click += (_, _) => BeginControllerListen(field, label, () =>
        {
            if (!_controllerCapture.TryDetectAnyDpadListenInput(direction, out var buttonNumber))
            {
                return false;
            }

            set(buttonNumber);
            field.Text = ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(buttonNumber, direction);
            SetStatus($"{label} set to {field.Text}.");
            return true;
        });

        var clear = ClearButton(label, field, () => set(-1));
        return SetupWizardPage.BindingRow(label, listen, clear, field, compactVerticalSpacing: true);
    }

    /// <summary>
    /// Stops listening before clearing, so a running capture cannot write over the cleared value
    /// afterwards.
    /// </summary>
    private Button ClearButton(string label, TextBox field, Action clear)
    {
        var button = SetupWizardPage.CreateClearButton();
        button.Click += (_, _) =>
        {
            StopListening();
            clear();
            field.Text = "None";
            SetStatus($"{label} cleared.");
        };
        return button;
    }

    /// <summary>
    /// The setter is wrapped so that changing the press count updates the Save button.
    /// </summary>
    private ComboBox ClickCountCombo(Func<int> getter, Action<int> setter) =>
        SetupWizardPage.CreateClickCountCombo(getter, Tracked(setter));

    private ToggleSwitch CycleToggle(bool isOn, Action<bool> setter)
    {
        // The toggle is declared first so the change callback can refer to it. If turning it off
        // leaves no chat type enabled, the value has already been applied; switching back on is
        // queued on the dispatcher rather than set inside the change handler.
        ToggleSwitch toggle = null!;
        toggle = SetupWizardPage.CreateCycleToggleSwitch(isOn, value =>
        {
            setter(value);
            if (!_editor.HasAtLeastOneChatTypeEnabled())
            {
                SetStatus("At least one chat type must stay enabled.");
                DispatcherQueue.TryEnqueue(() => toggle.IsOn = true);
            }

            MarkUnsavedChanges();
        });
        return toggle;
    }

    private void BeginListen(TextBox field, string prompt, string status)
    {
        // StopListening runs before the original text is captured; otherwise a prompt left on
        // another field could end up recorded as this field's original.
        StopListening();
        _listeningField = field;
        _listeningOriginal = field.Text;
        field.Text = prompt;
        SetStatus(status);
    }

    private void BeginControllerListen(TextBox field, string label, Func<bool> poll)
    {
        BeginListen(field, "Listening...", $"Listening for {label}... press a controller button.");
        // Buttons already held when the listen starts are recorded in the baseline, so only a new
        // press binds.
        _controllerCapture.CaptureBaseline();
        _controllerPoll = poll;
        _coordinator.SetControlsBindingListenActive(true);
        _controllerTimer.Start();
    }

    /// <summary>
    /// Each step checks its own state, so calling this with nothing listening changes nothing.
    /// </summary>
    private void StopListening()
    {
        _keyboardListen.Cancel();
        _controllerTimer.Stop();
        // The coordinator flag is cleared here only when a controller listen was running, which
        // pairs with the set in BeginControllerListen.
        if (_controllerPoll is not null)
        {
            _controllerPoll = null;
            _coordinator.SetControlsBindingListenActive(false);
        }

        if (_listeningField is not null)
        {
            _listeningField.Text = _listeningOriginal;
            _listeningField = null;
        }
    }

    private void SaveChanges()
    {
        StopListening();
        // The stored settings are loaded and only the editor's fields are applied on top, so
        // settings not shown on this page keep their saved values.
        var settings = _settingsService.LoadOrCreate();
        _editor.ApplyTo(settings);
        _settingsService.Save(settings);
        _coordinator.ReloadSettings();
        // The snapshot is refreshed before MarkUnsavedChanges, so the Save button goes back to its
        // no-changes state.
        _savedSnapshot = GetSnapshot();
        MarkUnsavedChanges();
        SetStatus("Controls / Keybinds saved.");
    }

    /// <summary>
    /// Wraps a setter so every edit also refreshes the Save button.
    /// </summary>
    private Action<T> Tracked<T>(Action<T> setter) => value =>
    {
        setter(value);
        MarkUnsavedChanges();
    };

    private void MarkUnsavedChanges() => WinUiPageHelper.UpdateSaveChangesButton(_saveButton, HasUnsavedChanges);

    private void SetStatus(string text) => _statusLabel.Text = text;

    private string GetSnapshot()
    {
        // Applying the editor to a fresh default AppSettings makes the snapshot depend only on
        // this page's values, not on other settings in the file.
        var settings = new AppSettings();
        _editor.ApplyTo(settings);
        return JsonSerializer.Serialize(settings);
    }
}
