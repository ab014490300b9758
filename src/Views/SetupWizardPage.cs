/*
 * Runs a guided setup wizard covering the license, input style, chat direction bindings, chat
 * keys, app shortcuts, messages, an in-game test and options. The constructor fills a
 * ControlsKeybindsSettingsEditor, BuildSteps defines the ordered steps, and RenderCurrentStep
 * rebuilds the current step's controls from that editor whenever the index changes. Binding rows
 * write straight into the editor, and moving forward copies the editor into saved settings unless
 * the request is a preview. Keyboard capture uses KeyboardListenService callbacks, while
 * controller capture is polled by a 50 ms timer. ClearActiveListening resets the shared listen
 * fields before each new listen or render.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Input;
using CustomQuickChats.Licensing;
using CustomQuickChats.Settings;
using CustomQuickChats.Utilities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace CustomQuickChats.WinUI.Views;

public sealed class SetupWizardPage : Page
{
    /// <summary>
    /// Layout sizes shared by the static row builders. BindingControlHeight gives fields, Listen
    /// and Clear buttons, and press-count combos one common height, so every binding row lines up.
    /// The cycle toggle sizes also set the width of the invisible spacer column.
    /// </summary>
    private const double BindingControlHeight = 28.0;
    private const double ListenButtonWidth = 56.0;
    private const double ClearButtonWidth = 52.0;
    private const double FieldColumnWidth = 140.0;
    private const double PressCountColumnWidth = 176.0;
    private const double SettingsCardPadding = 12.0;
    private const double CycleToggleWidth = 44.0;
    private const double CycleToggleHeight = 20.0;
    private readonly AppCoordinator _coordinator;
    private readonly GettingStartedRequest? _request;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Holds every in-progress binding value. Rows read their initial text from it and write edits
    /// back into it right away. Settings are written to disk only by SaveBindings, and the input
    /// mode alone also by SaveInputModePreference.
    /// </summary>
    private readonly ControlsKeybindsSettingsEditor _editor = new();
    private readonly KeyboardListenService _keyboardListen = new();
    private readonly ControllerButtonCapture _controllerCapture = new();
    /// <summary>
    /// Polls controller input every 50 ms while a controller or D-pad listen is active. It is
    /// started by the Listen buttons and stopped by CompleteDpadListen, ApplyControllerListen,
    /// ClearActiveListening and Unloaded.
    /// </summary>
    private readonly DispatcherTimer _controllerTimer;
    private readonly List<WizardStepDefinition> _steps = new();
    /// <summary>
    /// Container for the current step's description, content and tip. RenderCurrentStep empties and
    /// refills it on every render, so no element outlives its step.
    /// </summary>
    private readonly StackPanel _stepContentHost = new() { Spacing = SettingsCardPadding, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _headerSubtitle;
    private readonly TextBlock _progressLabel;
    private readonly TextBlock _stepTitleLabel;
    private readonly TextBlock _statusLabel;
    private readonly Button _backButton;
    private readonly Button _nextButton;
    /// <summary>
    /// Selects which binding sections later steps build, which validation Next applies and which
    /// instruction text is shown. It is saved into settings as its enum name.
    /// </summary>
    private SetupWizardInputMode _inputMode = SetupWizardInputMode.Controller;
    /// <summary>
    /// Index into the list from GetActiveSteps, not into _steps. RenderCurrentStep clamps it to
    /// that list's range.
    /// </summary>
    private int _currentStepIndex;

    /// <summary>
    /// Keyboard listen state: the field being filled and the value to show again if the listen is
    /// cancelled. ResumeGameSessionInputIfIdle treats a non-null _listeningField as a listen still
    /// in progress.
    /// </summary>
    private TextBox? _listeningField;
    private string? _listeningOriginal;
    private Action<string>? _listeningApply;
    /// <summary>
    /// Controller shortcut listen state. The token names which editor property
    /// ApplyControllerListen writes, and the field receives the formatted result.
    /// </summary>
    private string? _controllerListenToken;
    private TextBox? _listeningControllerField;
    /// <summary>
    /// D-pad listen state. A non-null direction and setter make PollControllerListen check for
    /// D-pad input instead of shortcut input.
    /// </summary>
    private string? _dpadListeningDirection;
    private TextBox? _dpadListeningField;
    private Action<int>? _dpadListenSetter;
    /// <summary>
    /// True only while a step's BuildContent runs, so SetInputMode ignores calls made while
    /// controls are being built.
    /// </summary>
    private bool _isRenderingStep;

    /// <summary>
    /// The page never navigates or closes itself. These events hand closing, license activation,
    /// message editing and options over to the host.
    /// </summary>
    public event EventHandler? RequestClose;
    public event EventHandler? OpenActivateRequested;
    public event EventHandler? OpenQuickChatsEditorRequested;
    public event EventHandler? OpenOptionsRequested;

    /// <summary>
    /// Describes one wizard step. BuildContent is called on every render, so each visit gets fresh
    /// controls that show the editor's current values. Tip, when not blank, is appended as an info
    /// banner.
    /// </summary>
    private sealed class WizardStepDefinition
    {
        public WizardStepDefinition(
            string title,
            string description,
            Func<IReadOnlyList<UIElement>> buildContent,
            string? tip,
            Func<SetupWizardInputMode, bool> isVisible)
        {
            Title = title;
            Description = description;
            BuildContent = buildContent;
            Tip = tip;
            IsVisible = isVisible;
        }

        public string Title { get; }

        public string Description { get; }

        public Func<IReadOnlyList<UIElement>> BuildContent { get; }

        public string? Tip { get; }

        /// <summary>
        /// Receives the current input mode. GetActiveSteps keeps only steps whose predicate returns
        /// true for it.
        /// </summary>
        public Func<SetupWizardInputMode, bool> IsVisible { get; }
    }

    public SetupWizardPage(AppCoordinator coordinator, GettingStartedRequest request)
    {
        _coordinator = coordinator;
        _request = request;
        _settingsService = coordinator.SettingsService;
        // Read once here to seed the editor and the preferred input mode. SaveBindings loads
        // settings again before it writes.
        var settings = _settingsService.LoadOrCreate();
        // On a first run that is not a preview, the editor starts from ResetBindingsForWizard
        // instead of the saved bindings. Every other case, previews included, starts from the
        // saved settings.
        if (request?.FirstRunMode == true && !request.PreviewMode)
        {
            _editor.ResetBindingsForWizard();
        }
        else
        {
            _editor.LoadFrom(settings);
        }

        _inputMode = SetupWizardInputMode.Controller;
        // A stored preference is used only outside first-run mode, and only if it parses as a
        // SetupWizardInputMode. An empty or unknown string keeps the Controller default.
        if (request?.FirstRunMode != true &&
            Enum.TryParse<SetupWizardInputMode>(settings.SetupWizardPreferredInputMode, out var preferredMode))
        {
            _inputMode = preferredMode;
        }

        var isFirstRun = request?.FirstRunMode == true;
        var previewMode = request?.PreviewMode == true;

        // Each tick calls PollControllerListen. The timer is created stopped and runs only while a
        // controller listen is pending.
        _controllerTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _controllerTimer.Tick += (_, _) => PollControllerListen();

        // Reports keyboard listen start and finish to the coordinator, which is told a binding
        // listen is active. Controller listens set the same flag by hand.
        _keyboardListen.ListenStarted += (_, _) => _coordinator.SetControlsBindingListenActive(true);
        _keyboardListen.ListenFinished += (_, _) => _coordinator.SetControlsBindingListenActive(false);

        // Cancels any pending listen, disposes the keyboard listener and stops polling when the
        // page leaves the tree, so no callback fires into a detached page.
        Unloaded += (_, _) =>
        {
            ClearActiveListening();
            _keyboardListen.Dispose();
            _controllerTimer.Stop();
        };

        _headerSubtitle = WinUiPageHelper.Body(
            "This guided setup walks you through the setup process one step at a time.");

        var header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title(isFirstRun || previewMode ? "Welcome — Setup Wizard" : "Setup Wizard"),
            _headerSubtitle);
        header.HorizontalAlignment = HorizontalAlignment.Stretch;

        _progressLabel = WinUiPageHelper.Caption("Step 1 of 1");
        _stepTitleLabel = WinUiPageHelper.SectionTitle("Welcome");
        _statusLabel = WinUiPageHelper.Caption(string.Empty);
        // Collapses the status caption whenever its text becomes empty and shows it otherwise, so
        // the label takes no space between messages.
        _statusLabel.RegisterPropertyChangedCallback(TextBlock.TextProperty, (_, _) =>
            _statusLabel.Visibility = string.IsNullOrEmpty(_statusLabel.Text) ? Visibility.Collapsed : Visibility.Visible);

        var body = new StackPanel { Spacing = 10 };
        body.HorizontalAlignment = HorizontalAlignment.Stretch;
        body.Children.Add(_progressLabel);
        body.Children.Add(_stepTitleLabel);
        body.Children.Add(_stepContentHost);
        body.Children.Add(_statusLabel);

        _backButton = new Button { Content = "Back", MinWidth = 88.0, IsEnabled = false };
        // Back never saves. MoveStep with a negative delta only lowers the index and renders
        // again.
        _backButton.Click += (_, _) => MoveStep(-1);
        _nextButton = WinUiPageHelper.PrimaryButton("Next", null);
        // The task is discarded, so TryMoveNextAsync runs without blocking the click handler. It
        // shows its own dialogs and returns without moving when validation fails.
        _nextButton.Click += (_, _) => _ = TryMoveNextAsync();
        StackPanel footer = WinUiPageHelper.BuildFooter(_backButton, _nextButton);

        Content = WinUiPageHelper.BuildPageShell(header, body, footer, null, scrollContent: false, wrapContentInCard: true);
        Loaded += (_, _) => WinUiWindowSizer.RequestHeightRefit(this);
        // Steps must exist before the first render, and all labels and buttons must already be
        // assigned above, because RenderCurrentStep writes to them.
        BuildSteps();
        RenderCurrentStep();
        WinUiPageLayoutGuard.VerifyFooterButtons(this, "Next", "Back");
    }

    /// <summary>
    /// Defines the nine steps in display order. Step titles also act as keys: RenderCurrentStep
    /// checks for "Options" and "Welcome", and TryMoveNextAsync checks for "Chat Controls" and
    /// "Chat Keys". Renaming a title changes behaviour.
    /// </summary>
    private void BuildSteps()
    {
        _steps.Clear();

        // Every step here returns true for any input mode, so GetActiveSteps keeps all nine and
        // the progress count is always out of nine.
        _steps.Add(new WizardStepDefinition(
            title: "Activate Your License",
            description: "Custom Quick Chats requires a valid license key before the app can be used.",
            buildContent: () => new[] { BuildLicenseStep() },
            tip: null,
            isVisible: _ => true));

        _steps.Add(new WizardStepDefinition(
            title: "Welcome",
            description: "Choose how you play. You can change everything later in Controls / Keybinds.",
            buildContent: () => new[] { BuildWelcomeStep() },
            tip: null,
            isVisible: _ => true));

        // These steps pass method groups that return lists, so their content depends on _inputMode
        // at the moment the step is rendered.
        _steps.Add(new WizardStepDefinition(
            title: "Chat Controls",
            description: "These directions are pressed in sequence to pick messages on the 4×4 grid.",
            buildContent: BuildChatControlsContent,
            tip: null,
            isVisible: _ => true));

        _steps.Add(new WizardStepDefinition(
            title: "Chat Keys",
            description: "These keys open your in-game chat pop-up windows.",
            buildContent: BuildChatKeysContent,
            tip: null,
            isVisible: _ => true));

        _steps.Add(new WizardStepDefinition(
            title: "App Controls",
            description: "Bind shortcuts that control the app while you play.",
            buildContent: BuildAppControlsContent,
            tip: null,
            isVisible: _ => true));

        _steps.Add(new WizardStepDefinition(
            title: "Customize Your Messages",
            description: "Set up what Custom Quick Chats sends before you launch your game.",
            buildContent: () => new[] { BuildCustomizeMessagesStep() },
            tip: null,
            isVisible: _ => true));

        _steps.Add(new WizardStepDefinition(
            title: "Try It In Game",
            description: "Follow these steps in your game to confirm bindings and messages work together.",
            buildContent: () => new[] { BuildTryInGameStep() },
            tip: null,
            isVisible: _ => true));

        // The empty description makes RenderCurrentStep skip the body paragraph. This step's text
        // comes from BuildOptionsStep.
        _steps.Add(new WizardStepDefinition(
            title: "Options",
            description: string.Empty,
            buildContent: () => new[] { BuildOptionsStep() },
            tip: null,
            isVisible: _ => true));

        _steps.Add(new WizardStepDefinition(
            title: "You Are Ready",
            description:
                "Your core setup is in place. Custom Quick Chats runs from the system tray — right-click the icon anytime for settings.\n\nUse Instructions from the tray menu for the full reference guide.",
            buildContent: () => new[]
            {
                WinUiPageHelper.InfoBanner(
                    "Changes you made here are saved. Adjust anything later from Controls / Keybinds.")
            },
            tip: null,
            isVisible: _ => true));
    }

    /// <summary>
    /// Builds a new filtered list on each call. Callers index it with _currentStepIndex, so this
    /// filter and that index must agree.
    /// </summary>
    private IReadOnlyList<WizardStepDefinition> GetActiveSteps() =>
        _steps.Where(step => step.IsVisible(_inputMode)).ToList();

    /// <summary>
    /// Rebuilds the page for the current step. It stops listening, clamps the index, updates the
    /// progress, title and header text, rebuilds the content host, then sets the Back and Next
    /// buttons and asks the window to refit its height.
    /// </summary>
    private void RenderCurrentStep()
    {
        // Stops any listen first, so a capture started on the previous step cannot write into a
        // field that is about to be removed.
        ClearActiveListening();
        var activeSteps = GetActiveSteps();
        if (activeSteps.Count == 0)
        {
            return;
        }

        // Keeps the index in range if the list shrinks. For example, with nine steps an index of
        // 12 becomes 8 and shows "Step 9 of 9".
        _currentStepIndex = Math.Clamp(_currentStepIndex, 0, activeSteps.Count - 1);
        WizardStepDefinition step = activeSteps[_currentStepIndex];
        _progressLabel.Text = $"Step {_currentStepIndex + 1} of {activeSteps.Count}";
        _stepTitleLabel.Text = step.Title;
        // The Options step title uses the larger title style plus a bottom margin. All other
        // titles use the section style with no margin.
        _stepTitleLabel.Style = step.Title == "Options"
            ? (Style)Application.Current.Resources["CqcTitleTextStyle"]
            : (Style)Application.Current.Resources["CqcSectionTitleStyle"];
        _stepTitleLabel.Margin = step.Title == "Options"
            ? new Thickness(0, 0, 0, 8)
            : new Thickness(0);
        _headerSubtitle.Visibility = step.Title == "Welcome"
            ? Visibility.Visible
            : Visibility.Collapsed;
        _stepContentHost.Children.Clear();

        if (!string.IsNullOrWhiteSpace(step.Description))
        {
            _stepContentHost.Children.Add(WinUiPageHelper.Body(step.Description));
        }

        // The flag is cleared in finally, so SetInputMode is not left blocked if a builder throws.
        _isRenderingStep = true;
        try
        {
            foreach (UIElement element in step.BuildContent())
            {
                _stepContentHost.Children.Add(element);
            }
        }
        finally
        {
            _isRenderingStep = false;
        }

        if (!string.IsNullOrWhiteSpace(step.Tip))
        {
            _stepContentHost.Children.Add(WinUiPageHelper.InfoBanner(step.Tip));
        }

        // On the last active step Next becomes "Finish". MoveStep then raises RequestClose instead
        // of advancing.
        _backButton.IsEnabled = _currentStepIndex > 0;
        _nextButton.Content = _currentStepIndex >= activeSteps.Count - 1 ? "Finish" : "Next";
        _statusLabel.Text = string.Empty;
        _statusLabel.Visibility = Visibility.Collapsed;
        // Content height changes between steps, so the window is asked to refit after every
        // render.
        WinUiWindowSizer.RequestHeightRefit(this);
    }

    /// <summary>
    /// Both and any other mode fall to the generic "key or button" wording.
    /// </summary>
    private string GetListenInstructionText() =>
        _inputMode switch
        {
            SetupWizardInputMode.Keyboard => "Press Listen, then press the key on your keyboard you want to bind.",
            SetupWizardInputMode.Controller => "Press Listen, then press the button on your controller you want to bind.",
            _ => "Press Listen, then press the key or button you want to bind."
        };

    /// <summary>
    /// Always asks for a keyboard key whatever the input mode, because chat key rows capture only
    /// through the keyboard listener.
    /// </summary>
    private string GetChatKeyListenInstructionText() =>
        "Press Listen, then press the key on your keyboard you want to bind.";

    /// <summary>
    /// These three helpers left-align a banner so it does not stretch across the step. They differ
    /// only in the WinUiPageHelper banner style they wrap.
    /// </summary>
    private Border CreateInlineHintBanner(string text)
    {
        var banner = WinUiPageHelper.InfoBanner(text);
        banner.HorizontalAlignment = HorizontalAlignment.Left;
        return banner;
    }

    private Border CreateInlineWarningBanner(string text)
    {
        var banner = WinUiPageHelper.WarningBanner(text);
        banner.HorizontalAlignment = HorizontalAlignment.Left;
        return banner;
    }

    private Border CreateInlineImportantBanner(string text)
    {
        var banner = WinUiPageHelper.ImportantNoticeBanner(text);
        banner.HorizontalAlignment = HorizontalAlignment.Left;
        return banner;
    }

    /// <summary>
    /// Zero spacing lets each row's own margin set the gap, which BindingRow makes 2 or 4 pixels.
    /// </summary>
    internal static StackPanel CreateCompactBindRowsPanel(params UIElement[] rows)
    {
        var panel = new StackPanel
        {
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        foreach (UIElement row in rows)
        {
            panel.Children.Add(row);
        }

        return panel;
    }

    /// <summary>
    /// Validates the current step before advancing. Chat Controls needs a bound direction for the
    /// current input mode, and Chat Keys needs at least one enabled chat type. On failure it shows
    /// a dialog when a XamlRoot exists and stays on the step either way.
    /// </summary>
    private async Task TryMoveNextAsync()
    {
        var activeSteps = GetActiveSteps();
        if (activeSteps.Count == 0)
        {
            return;
        }

        WizardStepDefinition step = activeSteps[_currentStepIndex];
        if (step.Title == "Chat Controls" && !HasAtLeastOneChatDirectionBound())
        {
            if (XamlRoot is not null)
            {
                await WinUiDialogHelper.ShowMessageAsync(
                    XamlRoot,
                    "Bind at least one direction (Up, Left, Right, or Down) before continuing.",
                    "Chat Controls");
            }

            return;
        }

        if (step.Title == "Chat Keys" && !_editor.HasAtLeastOneChatTypeEnabled())
        {
            if (XamlRoot is not null)
            {
                await WinUiDialogHelper.ShowMessageAsync(
                    XamlRoot,
                    "At least one chat type must stay enabled to use the app.",
                    "Chat Keys");
            }

            return;
        }

        // Passed validation. MoveStep still saves, and it stays on the step if saving fails.
        MoveStep(1);
    }

    /// <summary>
    /// Checks only the input sources the chosen mode uses. For example, in Keyboard mode a bound
    /// controller D-pad button alone does not pass. In Both mode either source is enough.
    /// </summary>
    private bool HasAtLeastOneChatDirectionBound()
    {
        var controllerBound = HasAnyControllerDpadDirectionBound();
        var keyboardBound = HasAnyKeyboardDpadDirectionBound();

        return _inputMode switch
        {
            SetupWizardInputMode.Keyboard => keyboardBound,
            SetupWizardInputMode.Controller => controllerBound,
            _ => controllerBound || keyboardBound
        };
    }

    /// <summary>
    /// A button number of 0 or more counts as bound. Clearing a D-pad row stores -1.
    /// </summary>
    private bool HasAnyControllerDpadDirectionBound() =>
        _editor.DpadUpButtonNumber >= 0 ||
        _editor.DpadLeftButtonNumber >= 0 ||
        _editor.DpadRightButtonNumber >= 0 ||
        _editor.DpadDownButtonNumber >= 0;

    private bool HasAnyKeyboardDpadDirectionBound() =>
        IsKeyboardDpadDirectionBound(_editor.DpadUpKeyboardKey) ||
        IsKeyboardDpadDirectionBound(_editor.DpadLeftKeyboardKey) ||
        IsKeyboardDpadDirectionBound(_editor.DpadRightKeyboardKey) ||
        IsKeyboardDpadDirectionBound(_editor.DpadDownKeyboardKey);

    /// <summary>
    /// A key counts as unbound when NormalizeBlankToNone yields "None" in any letter case, so
    /// "none" is unbound too.
    /// </summary>
    private static bool IsKeyboardDpadDirectionBound(string key) =>
        !string.Equals(ControlsKeybindsSettingsEditor.NormalizeBlankToNone(key), "None", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves by delta without validation; TryMoveNextAsync adds the checks for Next. Going forward
    /// saves first and stops if the save fails. On the last step it raises RequestClose instead of
    /// incrementing. Going back saves nothing and stops at index 0.
    /// </summary>
    private void MoveStep(int delta)
    {
        var activeSteps = GetActiveSteps();
        if (activeSteps.Count == 0)
        {
            return;
        }

        if (delta > 0)
        {
            if (!SaveBindings())
            {
                return;
            }

            // Finishing happens only after a successful save, so the host is asked to close with
            // the wizard's bindings already written, except in preview mode.
            if (_currentStepIndex >= activeSteps.Count - 1)
            {
                RequestClose?.Invoke(this, EventArgs.Empty);
                return;
            }

            _currentStepIndex++;
        }
        else if (_currentStepIndex > 0)
        {
            _currentStepIndex--;
        }

        RenderCurrentStep();
    }

    /// <summary>
    /// A null request counts as non-preview, so changes are saved.
    /// </summary>
    private bool ShouldPersistWizardChanges => _request?.PreviewMode != true;

    /// <summary>
    /// Copies the editor into freshly loaded settings together with the input mode, saves them, and
    /// reloads the coordinator without restarting input. It returns false, with the error shown in
    /// the status label, if any step throws, and MoveStep then stays put. Preview mode skips saving
    /// and returns true.
    /// </summary>
    private bool SaveBindings()
    {
        if (!ShouldPersistWizardChanges)
        {
            return true;
        }

        try
        {
            var settings = _settingsService.LoadOrCreate();
            // Loading again right before applying means fields the editor does not set keep
            // whatever is currently stored.
            _editor.ApplyTo(settings);
            settings.SetupWizardPreferredInputMode = _inputMode.ToString();
            _settingsService.Save(settings);
            _coordinator.ReloadSettings(restartInput: false);
            _statusLabel.Text = "Settings saved.";
            return true;
        }
        catch (Exception exception)
        {
            _statusLabel.Text = $"Could not save settings: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Builds three radio options tied to one group and checks the one matching the current mode.
    /// Each Click calls SetInputMode, which saves the choice but does not rebuild this step.
    /// </summary>
    private UIElement BuildWelcomeStep()
    {
        var controllerOption = CreateInputModeOption("Controller", SetupWizardInputMode.Controller);
        var keyboardOption = CreateInputModeOption("Keyboard & mouse", SetupWizardInputMode.Keyboard);
        var bothOption = CreateInputModeOption("Both keyboard and controller", SetupWizardInputMode.Both);
        ApplyInputModeSelection(keyboardOption, controllerOption, bothOption, _inputMode);

        controllerOption.Click += (_, _) => SetInputMode(SetupWizardInputMode.Controller);
        keyboardOption.Click += (_, _) => SetInputMode(SetupWizardInputMode.Keyboard);
        bothOption.Click += (_, _) => SetInputMode(SetupWizardInputMode.Both);

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(WinUiPageHelper.Body("How do you mainly play?"));
        panel.Children.Add(controllerOption);
        panel.Children.Add(keyboardOption);
        panel.Children.Add(bothOption);

        return panel;
    }

    /// <summary>
    /// All options share InputModeGroupName, so checking one unchecks the others. Tag records the
    /// mode each option stands for.
    /// </summary>
    private RadioButton CreateInputModeOption(string label, SetupWizardInputMode mode) =>
        new()
        {
            Content = label,
            GroupName = InputModeGroupName,
            Tag = mode,
            HorizontalAlignment = HorizontalAlignment.Left
        };

    private static void ApplyInputModeSelection(
        RadioButton keyboardOption,
        RadioButton controllerOption,
        RadioButton bothOption,
        SetupWizardInputMode mode)
    {
        keyboardOption.IsChecked = mode == SetupWizardInputMode.Keyboard;
        controllerOption.IsChecked = mode == SetupWizardInputMode.Controller;
        bothOption.IsChecked = mode == SetupWizardInputMode.Both;
    }

    /// <summary>
    /// Switching mode saves the preference and refreshes the progress text only. Mode-dependent
    /// content on later steps picks up the change when those steps are rendered.
    /// </summary>
    private void SetInputMode(SetupWizardInputMode mode)
    {
        // Ignores calls made during a render and clicks on the mode already selected, so neither
        // causes an extra save.
        if (_isRenderingStep || _inputMode == mode)
        {
            return;
        }

        _inputMode = mode;
        SaveInputModePreference();
        UpdateProgressLabel();
    }

    /// <summary>
    /// Best-effort save of the input mode alone. Failures are swallowed, and SaveBindings saves the
    /// mode again on the next forward move.
    /// </summary>
    private void SaveInputModePreference()
    {
        if (!ShouldPersistWizardChanges)
        {
            return;
        }

        try
        {
            var settings = _settingsService.LoadOrCreate();
            settings.SetupWizardPreferredInputMode = _inputMode.ToString();
            _settingsService.Save(settings);
        }
        catch
        {
            // Input mode switching should still work even if persistence fails.
        }
    }

    /// <summary>
    /// Recomputes the count in case a mode change altered which steps are active.
    /// </summary>
    private void UpdateProgressLabel()
    {
        var activeSteps = GetActiveSteps();
        _progressLabel.Text = $"Step {_currentStepIndex + 1} of {activeSteps.Count}";
    }

    /// <summary>
    /// Builds the direction rows for the current input mode: a controller card, a keyboard card, or
    /// both under section titles. Each card has one row per entry in CqcDpadVisuals.DirectionKeys.
    /// </summary>
    private IReadOnlyList<UIElement> BuildChatControlsContent()
    {
        var hint = WinUiPageHelper.Caption(GetListenInstructionText());
        hint.Margin = new Thickness(0, 6, 0, 0);
        var dpadTip = CreateInlineHintBanner("Hint: In Rocket League, directions on the D-pad are used.");

        dpadTip.Margin = new Thickness(0, 6, 0, 0);
        var content = new List<UIElement> { dpadTip, hint };

        if (_inputMode is SetupWizardInputMode.Controller or SetupWizardInputMode.Both)
        {
            if (_inputMode == SetupWizardInputMode.Both)
            {
                content.Add(WinUiPageHelper.SectionTitle("Controller Triggers"));
            }

            // Controller D-pad rows store their button numbers through direction-specific setters,
            // with -1 meaning unbound.
            var controllerCard = WrapSettingsCard(CreateCompactBindRowsPanel(
                CqcDpadVisuals.DirectionKeys.Select(dir => BuildControllerDpadRow(dir, compactVerticalSpacing: true)).ToArray()));
            controllerCard.Margin = new Thickness(0, 4, 0, 0);
            content.Add(controllerCard);
        }

        if (_inputMode is SetupWizardInputMode.Keyboard or SetupWizardInputMode.Both)
        {
            if (_inputMode == SetupWizardInputMode.Both)
            {
                content.Add(WinUiPageHelper.SectionTitle("Keyboard Triggers"));
            }

            // Clearing a keyboard direction writes "None", the value IsKeyboardDpadDirectionBound
            // treats as unbound.
            var keyboardCard = WrapSettingsCard(CreateCompactBindRowsPanel(
                CqcDpadVisuals.DirectionKeys.Select(dir => BuildKeyboardBindRow(
                    $"{dir} key",
                    GetDpadKeyboardGetter(dir),
                    GetDpadKeyboardSetter(dir),
                    defaultOnClear: "None",
                    compactVerticalSpacing: true)).ToArray()));
            // In Both mode the keyboard card gets an extra 4 pixels of top margin to set it apart
            // from the controller card above it.
            keyboardCard.Margin = _inputMode == SetupWizardInputMode.Both
                ? new Thickness(0, 8, 0, 0)
                : new Thickness(0, 4, 0, 0);
            content.Add(keyboardCard);
        }

        return content;
    }

    /// <summary>
    /// Builds one card with public, team and party chat key rows, each with a toggle that enables
    /// that chat type. Next checks these toggles through HasAtLeastOneChatTypeEnabled.
    /// </summary>
    private IReadOnlyList<UIElement> BuildChatKeysContent()
    {
        var tip = CreateInlineHintBanner("Hint: Rocket League defaults: T (public), Y (team), U (party).");

        tip.Margin = new Thickness(0, 6, 0, 0);
        var hint = WinUiPageHelper.Caption(GetChatKeyListenInstructionText());
        hint.Margin = new Thickness(0, 6, 0, 0);
        var blankKeyTip = CreateInlineHintBanner("Tip: Leave a chat key blank (None) when a chat window is already open — for example, in the post-game lobby.");

        blankKeyTip.Margin = new Thickness(0, 4, 0, 14);
        // Each toggle's starting state is read once here. Later changes flow into the editor
        // through the setter only.
        var card = WrapSettingsCard(CreateCompactBindRowsPanel(
            BuildChatKeyRow(
                "Public chat key",
                () => _editor.PublicChatKey,
                v => _editor.PublicChatKey = v,
                _editor.EnablePublicChatType,
                v => _editor.EnablePublicChatType = v),
            BuildChatKeyRow(
                "Team chat key",
                () => _editor.TeamChatKey,
                v => _editor.TeamChatKey = v,
                _editor.EnableTeamChatType,
                v => _editor.EnableTeamChatType = v),
            BuildChatKeyRow(
                "Party chat key",
                () => _editor.PartyChatKey,
                v => _editor.PartyChatKey = v,
                _editor.EnablePartyChatType,
                v => _editor.EnablePartyChatType = v)));
        card.Margin = new Thickness(0, 4, 0, 0);

        return [tip, hint, card, blankKeyTip];
    }

    /// <summary>
    /// Builds a keyboard-only key row with Listen, Clear and an enable toggle in the fifth column.
    /// Clear writes the literal "None" to both the editor and the field.
    /// </summary>
    private UIElement BuildChatKeyRow(
        string label,
        Func<string> getter,
        Action<string> setter,
        bool cycleInitial,
        Action<bool> cycleSetter)
    {
        var field = CreateBindingField(getter());
        var listenButton = CreateListenButton();
        listenButton.Click += (_, _) => BeginKeyboardListen(field, getter, setter, label);
        var clearButton = CreateClearButton();
        clearButton.Click += (_, _) =>
        {
            setter("None");
            field.Text = "None";
            _statusLabel.Text = $"{label} cleared.";
        };

        var cycleToggle = CreateCycleToggleSwitch(cycleInitial, cycleSetter);
        return BindingRow(label, listenButton, clearButton, field, cycleToggle, compactVerticalSpacing: true);
    }

    /// <summary>
    /// The property-changed callback is registered after IsOn is set, so the initial value is not
    /// written back through the setter. Only later changes call it.
    /// </summary>
    internal static ToggleSwitch CreateCycleToggleSwitch(bool isOn, Action<bool> setter)
    {
        var toggle = new ToggleSwitch
        {
            IsOn = isOn,
            OnContent = "",
            OffContent = "",
            MinWidth = CycleToggleWidth,
            MinHeight = CycleToggleHeight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        toggle.RegisterPropertyChangedCallback(ToggleSwitch.IsOnProperty, (sender, _) =>
        {
            if (sender is ToggleSwitch control)
            {
                setter(control.IsOn);
            }
        });

        return toggle;
    }

    /// <summary>
    /// An invisible, disabled, non-interactive toggle that reserves the same fifth-column width as
    /// a real toggle. This keeps field widths equal to those of rows with a toggle.
    /// </summary>
    private static ToggleSwitch CreateCycleColumnSpacer()
    {
        var toggle = CreateCycleToggleSwitch(false, _ => { });
        toggle.IsEnabled = false;
        toggle.IsHitTestVisible = false;
        toggle.Opacity = 0;
        return toggle;
    }

    /// <summary>
    /// Builds the app shortcut cards for the input mode. The Next Preset and Previous Preset rows
    /// appear only in the keyboard section, and only when the mode is Keyboard or Both.
    /// </summary>
    private IReadOnlyList<UIElement> BuildAppControlsContent()
    {
        var defaultTip = CreateInlineHintBanner(
            "These are highly recommended but can stay as none — you can set them up later in Controls / Keybinds.");

        defaultTip.Margin = new Thickness(0, 6, 0, 0);
        var hint = WinUiPageHelper.Caption(GetListenInstructionText());
        hint.Margin = new Thickness(0, 6, 0, 0);
        var content = new List<UIElement> { defaultTip, hint };
        var showPresetStepBindings = _inputMode != SetupWizardInputMode.Controller;

        if (_inputMode is SetupWizardInputMode.Controller or SetupWizardInputMode.Both)
        {
            if (_inputMode == SetupWizardInputMode.Both)
            {
                content.Add(WinUiPageHelper.SectionTitle("Controller Shortcuts"));
            }

            var controllerCard = WrapSettingsCard(BuildControllerAppControlsSection());
            controllerCard.Margin = new Thickness(0, 4, 0, 0);
            content.Add(controllerCard);
        }

        if (_inputMode is SetupWizardInputMode.Keyboard or SetupWizardInputMode.Both)
        {
            if (_inputMode == SetupWizardInputMode.Both)
            {
                content.Add(WinUiPageHelper.SectionTitle("Keyboard Shortcuts"));
            }

            var keyboardCard = WrapSettingsCard(BuildKeyboardAppControlsSection(showPresetStepBindings));
            keyboardCard.Margin = _inputMode == SetupWizardInputMode.Both
                ? new Thickness(0, 8, 0, 0)
                : new Thickness(0, 4, 0, 0);
            content.Add(keyboardCard);
        }

        return content;
    }

    /// <summary>
    /// Controller shortcut rows. Each token string must match a case in ApplyControllerListen, or a
    /// detected button is shown but never stored. Secondary Menu uses the activation combo, which
    /// includes Hold; the others use click-count combos.
    /// </summary>
    private UIElement BuildControllerAppControlsSection()
    {
        var panel = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(WrapBindingWithHint(
            "Opens your secondary quick chat grid for another 16 custom chats within the same preset.",
            BuildControllerBindRow(
                "Secondary Menu",
                () => _editor.SecondaryMenu,
                v => _editor.SecondaryMenu = v,
                "SecondaryMenu",
                CreateActivationCombo(
                    () => _editor.ControllerSecondaryMenuActivationCount,
                    v => _editor.ControllerSecondaryMenuActivationCount = v))));
        panel.Children.Add(WrapBindingWithHint(
            "Turns the Custom Quick Chats app on or off mid-match.",
            BuildControllerBindRow(
                "Enable/Disable App",
                () => _editor.EnableDisable,
                v => _editor.EnableDisable = v,
                "EnableDisable",
                CreateClickCountCombo(
                    () => _editor.ControllerQuickChatsEnabledToggleClickCount,
                    v => _editor.ControllerQuickChatsEnabledToggleClickCount = v))));
        panel.Children.Add(WrapBindingWithHint(
            "Cycles between Public/Team/Party chat-types mid-match.",
            BuildControllerBindRow(
                "Chat Type Toggle",
                () => _editor.ChatModeToggle,
                v => _editor.ChatModeToggle = v,
                "ChatModeToggle",
                CreateClickCountCombo(
                    () => _editor.ControllerChatModeToggleClickCount,
                    v => _editor.ControllerChatModeToggleClickCount = v))));
        panel.Children.Add(WrapBindingWithHint(
            "Cycles between your enabled custom presets mid-match.",
            BuildControllerBindRow(
                "Cycle Preset",
                () => _editor.PresetCycle,
                v => _editor.PresetCycle = v,
                "PresetCycle",
                CreateClickCountCombo(
                    () => _editor.ControllerPresetCycleClickCount,
                    v => _editor.ControllerPresetCycleClickCount = v))));
        return panel;
    }

    /// <summary>
    /// Keyboard shortcut rows mirror the controller section but write the hotkey and keyboard
    /// press-count properties. Clearing any of them writes "None".
    /// </summary>
    private UIElement BuildKeyboardAppControlsSection(bool showPresetStepBindings)
    {
        var panel = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(WrapBindingWithHint(
            "Opens your secondary quick chat grid for another 16 custom chats within the same preset.",
            BuildKeyboardBindRow(
                "Secondary Menu",
                () => _editor.SecondaryMenuHotkey,
                v => _editor.SecondaryMenuHotkey = v,
                defaultOnClear: "None",
                pressModeColumn: CreateActivationCombo(
                    () => _editor.SecondaryMenuActivationCount,
                    v => _editor.SecondaryMenuActivationCount = v))));
        panel.Children.Add(WrapBindingWithHint(
            "Turns the Custom Quick Chats app on or off mid-match.",
            BuildKeyboardBindRow(
                "Enable/Disable App",
                () => _editor.QuickChatsToggleHotkey,
                v => _editor.QuickChatsToggleHotkey = v,
                defaultOnClear: "None",
                pressModeColumn: CreateClickCountCombo(
                    () => _editor.QuickChatsEnabledToggleClickCount,
                    v => _editor.QuickChatsEnabledToggleClickCount = v))));
        panel.Children.Add(WrapBindingWithHint(
            "Cycles between Public/Team/Party chat-types mid-match.",
            BuildKeyboardBindRow(
                "Chat Type Toggle",
                () => _editor.ChatModeToggleHotkey,
                v => _editor.ChatModeToggleHotkey = v,
                defaultOnClear: "None",
                pressModeColumn: CreateClickCountCombo(
                    () => _editor.ChatModeToggleClickCount,
                    v => _editor.ChatModeToggleClickCount = v))));
        panel.Children.Add(WrapBindingWithHint(
            "Cycles between your enabled custom presets mid-match.",
            BuildKeyboardBindRow(
                "Cycle Preset",
                () => _editor.PresetCycleHotkey,
                v => _editor.PresetCycleHotkey = v,
                defaultOnClear: "None",
                pressModeColumn: CreateClickCountCombo(
                    () => _editor.PresetCycleClickCount,
                    v => _editor.PresetCycleClickCount = v))));

        if (showPresetStepBindings)
        {
            panel.Children.Add(WrapBindingWithHint(
                "Jumps to the next preset mid-match.",
                BuildKeyboardBindRow(
                    "Next Preset",
                    () => _editor.PresetNextHotkey,
                    v => _editor.PresetNextHotkey = v,
                    defaultOnClear: "None",
                    pressModeColumn: CreateClickCountCombo(
                        () => _editor.PresetNextHotkeyClickCount,
                        v => _editor.PresetNextHotkeyClickCount = v))));
            panel.Children.Add(WrapBindingWithHint(
                "Jumps to the previous preset mid-match.",
                BuildKeyboardBindRow(
                    "Previous Preset",
                    () => _editor.PresetPreviousHotkey,
                    v => _editor.PresetPreviousHotkey = v,
                    defaultOnClear: "None",
                    pressModeColumn: CreateClickCountCombo(
                        () => _editor.PresetPreviousHotkeyClickCount,
                        v => _editor.PresetPreviousHotkeyClickCount = v))));
        }

        return panel;
    }

    /// <summary>
    /// Wraps content in a bordered card. Its brushes and corner radius are read from application
    /// resources when the card is built.
    /// </summary>
    private static Border WrapSettingsCard(UIElement child)
    {
        var cardRadius = (CornerRadius)Application.Current.Resources["CqcCornerRadius"];
        return new Border
        {
            Tag = "CqcThemedCard",
            Background = (Brush)Application.Current.Resources["CqcSurfaceBrush"],
            BorderBrush = (Brush)Application.Current.Resources["CqcBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = cardRadius,
            Padding = new Thickness(SettingsCardPadding),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = child
        };
    }

    /// <summary>
    /// Maps list index directly to the stored value: 0 Hold, 1 Single, 2 Double, 3 Triple. A stored
    /// 5 is clamped to 3 and shown as Triple Press.
    /// </summary>
    internal static ComboBox CreateActivationCombo(Func<int> getter, Action<int> setter)
    {
        var combo = new ComboBox
        {
            Width = PressCountColumnWidth,
            MinWidth = PressCountColumnWidth,
            MinHeight = BindingControlHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.Resources["CqcBindingComboBoxStyle"]
        };
        combo.Items.Add("Hold");
        combo.Items.Add("Single Press");
        combo.Items.Add("Double Press");
        combo.Items.Add("Triple Press");
        // The initial index is set before SelectionChanged is attached, so opening the step does
        // not write a value back.
        combo.SelectedIndex = Math.Clamp(getter(), 0, combo.Items.Count - 1);
        combo.SelectionChanged += (_, _) =>
        {
            // A negative index means nothing is selected, and that case is ignored instead of
            // being stored.
            if (combo.SelectedIndex < 0)
            {
                return;
            }

            setter(combo.SelectedIndex);
        };

        return combo;
    }

    /// <summary>
    /// Stores press counts 1 to 3 while showing indexes 0 to 2. A stored 0 is clamped to 1 and
    /// shows Single Press. Picking index 2 stores 3.
    /// </summary>
    internal static ComboBox CreateClickCountCombo(Func<int> getter, Action<int> setter)
    {
        var combo = new ComboBox
        {
            Width = PressCountColumnWidth,
            MinWidth = PressCountColumnWidth,
            MinHeight = BindingControlHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Style = (Style)Application.Current.Resources["CqcBindingComboBoxStyle"]
        };
        combo.Items.Add("Single Press");
        combo.Items.Add("Double Press");
        combo.Items.Add("Triple Press");
        combo.SelectedIndex = Math.Clamp(getter(), 1, 3) - 1;
        combo.SelectionChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0)
            {
                return;
            }

            setter(combo.SelectedIndex + 1);
        };

        return combo;
    }

    /// <summary>
    /// Stacks the row above a caption explaining it, with a 6 pixel gap below each pair.
    /// </summary>
    private static UIElement WrapBindingWithHint(string hint, UIElement row)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Stretch };
        panel.Children.Add(row);
        panel.Children.Add(WinUiPageHelper.Caption(hint));
        return panel;
    }

    /// <summary>
    /// Picks one of four license messages, in priority order: active license, active trial, expired
    /// trial, then not yet started. PreviewUnlicensedLicenseStep forces all three flags false, so
    /// the not-started text is shown whatever the stored state.
    /// </summary>
    private UIElement BuildLicenseStep()
    {
        var license = _coordinator.LicenseStateService.Load();
        var activated = LicenseStateService.IsActiveLicense(license) &&
                        _request?.PreviewUnlicensedLicenseStep != true;
        var activeTrial = !activated &&
                          LicenseStateService.IsActiveTrial(license) &&
                          _request?.PreviewUnlicensedLicenseStep != true;
        var expiredTrial = !activated &&
                          LicenseStateService.HasTrialExpired(license) &&
                          _request?.PreviewUnlicensedLicenseStep != true;

        var card = new StackPanel { Spacing = SettingsCardPadding, HorizontalAlignment = HorizontalAlignment.Stretch };
        card.Children.Add(WinUiPageHelper.SectionTitle("On this PC"));
        card.Children.Add(WinUiPageHelper.Body(
            activated
                ? "This PC already has an active license. Continue to setup, or open License Activation to manage your key."
                : activeTrial
                    ? $"Your free trial is active — {LicenseStateService.GetTrialDaysRemaining(license)} day(s) left with full features. Buy before it ends to keep custom quick chats on this PC."
                    : expiredTrial
                        ? "Your free trial has ended on this PC. Purchase a license and activate it to keep sending custom quick chats."
                        : "Start a 14-day full-feature trial on this PC from Activate, or purchase anytime and paste your license key."));
        var openButton = WinUiPageHelper.PrimaryButton(
            "Open License Activation",
            () => OpenActivateRequested?.Invoke(this, EventArgs.Empty));
        openButton.HorizontalAlignment = HorizontalAlignment.Left;
        card.Children.Add(openButton);
        card.Children.Add(CreateSettingsCardDivider());
        var importantNotice = CreateInlineImportantBanner(
            "IMPORTANT: Your license key can only be active on one PC. When switching computers, use the Deactivate button on the Activation page first to free your key, then activate the same license key in Custom Quick Chats on your new computer.");

        // The smaller font and line height are applied only when the banner's child is a
        // TextBlock; any other child keeps its default text size.
        if (importantNotice.Child is TextBlock importantText)
        {
            importantText.FontSize = 13;
            importantText.LineHeight = 17;
        }

        card.Children.Add(importantNotice);

        var wrapped = WrapSettingsCard(card);
        wrapped.Margin = new Thickness(0, 4, 0, 0);
        return wrapped;
    }

    private static UIElement CreateSettingsCardDivider() =>
        new Border
        {
            Height = 1,
            Background = (Brush)Application.Current.Resources["CqcBorderBrush"]
        };

    /// <summary>
    /// Offers a button that raises OpenQuickChatsEditorRequested. The host opens the editor, and
    /// this page stays where it is.
    /// </summary>
    private UIElement BuildCustomizeMessagesStep()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.HorizontalAlignment = HorizontalAlignment.Stretch;

        panel.Children.Add(WinUiPageHelper.Body(
            "Open Edit Quick Chats, pick a preset, and click any grid cell to change its message. Do this now so your first in-game test sends the text you expect."));
        panel.Children.Add(ActionRow(
            "Open Edit Quick Chats",
            () => OpenQuickChatsEditorRequested?.Invoke(this, EventArgs.Empty)));

        return panel;
    }

    /// <summary>
    /// Six numbered instruction cards, then a fallback caption and buttons. Steps 3 and 5 build
    /// their text at render time from installer status and the chosen input mode.
    /// </summary>
    private UIElement BuildTryInGameStep()
    {
        var panel = new StackPanel { Spacing = 8 };
        panel.HorizontalAlignment = HorizontalAlignment.Stretch;

        panel.Children.Add(WinUiPageHelper.StepCard(
            1,
            "Launch your game",
            "Start the game you play with Custom Quick Chats."));
        panel.Children.Add(WinUiPageHelper.StepCard(
            2,
            "Unbind conflicting controls",
            "If your game uses the same D-pad directions or keys you bound in this wizard, remove those in-game quick-chat bindings first so messages aren't sent twice."));
        panel.Children.Add(WinUiPageHelper.StepCard(
            3,
            "Pin the Game Bar widgets",
            BuildGameBarWidgetInstruction()));
        panel.Children.Add(WinUiPageHelper.StepCard(
            4,
            "Send a primary quick chat",
            "Press a chat trigger direction to see the chat menu overlay popup, then press a second direction to send your custom message."));
        panel.Children.Add(WinUiPageHelper.StepCard(
            5,
            "Try secondary menu messages",
            BuildSecondaryMenuTryInstruction()));
        panel.Children.Add(WinUiPageHelper.StepCard(
            6,
            "Verify the message",
            "Confirm Custom Quick Chats sends your custom text in the correct chat channel (Public, Team, or Party)."));
        panel.Children.Add(WinUiPageHelper.Caption(
            "If nothing happens, confirm Enable/Disable is on and your chat keys match the game."));
        // Controls / Keybinds goes straight to the coordinator as a tray command, while Edit Quick
        // Chats goes through the page event like the other hand-offs.
        panel.Children.Add(CreateHorizontalActionRow(
            ("Controls / Keybinds", () => _coordinator.HandleTrayCommand(TrayCommand.ControlsKeybindsSettings)),
            ("Edit Quick Chats", () => OpenQuickChatsEditorRequested?.Invoke(this, EventArgs.Empty))));
        return panel;
    }

    /// <summary>
    /// Describes the Options areas inside a card and adds a narrower 120 pixel button that raises
    /// OpenOptionsRequested. No option values are edited on this page.
    /// </summary>
    private UIElement BuildOptionsStep()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.HorizontalAlignment = HorizontalAlignment.Stretch;

        panel.Children.Add(WinUiPageHelper.SectionTitle("Quick Chat Timing:"));
        panel.Children.Add(WinUiPageHelper.Body(
            "First Press Timeout adjusts how long you have after your first chat trigger direction press to press the second direction. 1800 ms is a good starting point for new users."));
        panel.Children.Add(CreateSettingsCardDivider());

        panel.Children.Add(WinUiPageHelper.SectionTitle("Audio Chimes:"));
        panel.Children.Add(WinUiPageHelper.Body(
            "Chimes play short confirmation sounds when you activate the secondary menu, enable/disable the app, switch the chat type, or change presets. In Options, use each row's toggle to turn a chime on or off, the slider to set its volume, and the play button to preview it."));
        panel.Children.Add(CreateSettingsCardDivider());

        panel.Children.Add(WinUiPageHelper.SectionTitle("Appearance:"));
        panel.Children.Add(WinUiPageHelper.Body(
            "Switch between light and dark app themes, and turn off the win/loss session counter on the Game Bar overlay if you do not want it visible while you play."));

        var card = WrapSettingsCard(panel);
        card.Margin = new Thickness(0, 2, 0, 0);

        var content = new StackPanel { Spacing = SettingsCardPadding };
        content.HorizontalAlignment = HorizontalAlignment.Stretch;
        content.Children.Add(card);
        content.Children.Add(CreateActionButton(
            "Options",
            () => OpenOptionsRequested?.Invoke(this, EventArgs.Empty),
            120));
        return content;
    }

    /// <summary>
    /// Adds overlay guidance only when installer status can be read and reports the overlay as not
    /// installed. A null status or an installed overlay gives the plain instruction alone.
    /// </summary>
    private static string BuildGameBarWidgetInstruction()
    {
        var baseInstruction =
            "Press Win+G in-game and arrange and pin the Custom Quick Chats widgets.";

        var status = InstallerStatusReader.TryReadLatest();
        if (status is null || status.IsOverlayInstalled)
        {
            return baseInstruction;
        }

        return
            $"{InstallerStatusReader.FormatOverlayGuidance(status)}\n\n" +
            baseInstruction;
    }

    /// <summary>
    /// In Both mode, the controller wording comes first, then a blank line, then the keyboard
    /// wording. Each uses its own secondary-menu activation count.
    /// </summary>
    private string BuildSecondaryMenuTryInstruction()
    {
        return _inputMode switch
        {
            SetupWizardInputMode.Keyboard =>
                DescribeSecondaryMenuTryInstruction(_editor.SecondaryMenuActivationCount, keyboard: true),
            SetupWizardInputMode.Controller =>
                DescribeSecondaryMenuTryInstruction(_editor.ControllerSecondaryMenuActivationCount, keyboard: false),
            _ =>
                DescribeSecondaryMenuTryInstruction(_editor.ControllerSecondaryMenuActivationCount, keyboard: false) +
                "\n\n" +
                DescribeSecondaryMenuTryInstruction(_editor.SecondaryMenuActivationCount, keyboard: true)
        };
    }

    /// <summary>
    /// Clamps the count to 0..3 to choose the wording. For example, -1 gives the hold wording and 7
    /// gives the triple-press wording. The values match CreateActivationCombo's indexes.
    /// </summary>
    private static string DescribeSecondaryMenuTryInstruction(int activationCount, bool keyboard)
    {
        var prefix = keyboard ? "Keyboard: " : "Controller: ";
        var input = keyboard ? "Secondary Menu keyboard shortcut" : "Secondary Menu controller button";

        return Math.Clamp(activationCount, 0, 3) switch
        {
            0 =>
                $"{prefix}Try your secondary menu messages by holding your {input} while pressing a chat trigger direction, then press a second direction to send that secondary-menu custom message.",
            1 =>
                $"{prefix}Try your secondary menu messages by single-pressing your {input}, then press a chat trigger direction followed by a second direction press to send that secondary-menu custom message.",
            2 =>
                $"{prefix}Try your secondary menu messages by double-pressing your {input}, then press a chat trigger direction followed by a second direction press to send that secondary-menu custom message.",
            _ =>
                $"{prefix}Try your secondary menu messages by triple-pressing your {input}, then press a chat trigger direction followed by a second direction press to send that secondary-menu custom message."
        };
    }

    /// <summary>
    /// Generic keyboard row. Clear writes defaultOnClear. When no press-mode column is given,
    /// compact rows get the invisible spacer and normal rows get no fifth column.
    /// </summary>
    private UIElement BuildKeyboardBindRow(
        string label,
        Func<string> getter,
        Action<string> setter,
        string defaultOnClear,
        FrameworkElement? pressModeColumn = null,
        bool singleKey = false,
        bool compactVerticalSpacing = false)
    {
        var field = CreateBindingField(getter());
        var listenButton = CreateListenButton();
        listenButton.Click += (_, _) => BeginKeyboardListen(field, getter, setter, label);
        var clearButton = CreateClearButton();
        clearButton.Click += (_, _) =>
        {
            setter(defaultOnClear);
            field.Text = defaultOnClear;
            _statusLabel.Text = $"{label} cleared.";
        };

        return BindingRow(
            label,
            listenButton,
            clearButton,
            field,
            pressModeColumn ?? (compactVerticalSpacing ? CreateCycleColumnSpacer() : null),
            compactVerticalSpacing);
    }

    /// <summary>
    /// Controller shortcut row. Listening stores only the token and field, so the value is written
    /// later by ApplyControllerListen, not by this setter. Clear does use the setter, storing
    /// ControllerBindingState.None().
    /// </summary>
    private UIElement BuildControllerBindRow(
        string label,
        Func<ControllerBindingState> getter,
        Action<ControllerBindingState> setter,
        string token,
        FrameworkElement? pressModeColumn = null)
    {
        var field = CreateBindingField(ControlsKeybindsSettingsEditor.FormatControllerBinding(getter()));
        var listenButton = CreateListenButton();
        // Stops other listens but keeps the controller-shortcut state. ClearActiveListening also
        // stops the timer, so the timer is started again last, after the baseline is captured and
        // the token and field are set.
        listenButton.Click += (_, _) =>
        {
            ClearActiveListening(exceptControllerShortcut: true);
            _controllerCapture.CaptureBaseline();
            _controllerListenToken = token;
            _listeningControllerField = field;
            field.Text = "Listening...";
            _statusLabel.Text = $"Listening for {label}... press a controller button.";
            _coordinator.SetControlsBindingListenActive(true);
            _controllerTimer.Start();
        };
        var clearButton = CreateClearButton();
        clearButton.Click += (_, _) =>
        {
            setter(ControllerBindingState.None());
            field.Text = "None";
            _statusLabel.Text = $"{label} cleared.";
        };

        return BindingRow(label, listenButton, clearButton, field, pressModeColumn);
    }

    /// <summary>
    /// D-pad direction row. Unlike shortcut rows, the setter itself is stored for the listen, and
    /// CompleteDpadListen calls it with the detected button number.
    /// </summary>
    private UIElement BuildControllerDpadRow(string direction, bool compactVerticalSpacing = false)
    {
        var getter = GetDpadControllerGetter(direction);
        var setter = GetDpadControllerSetter(direction);
        var field = CreateBindingField(ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(getter(), direction));
        var listenButton = CreateListenButton();
        // Clearing all other listens except the D-pad state makes this the only pending capture,
        // so PollControllerListen's D-pad branch handles it.
        listenButton.Click += (_, _) =>
        {
            ClearActiveListening(exceptDpad: true);
            _controllerCapture.CaptureBaseline();
            _dpadListeningDirection = direction;
            _dpadListeningField = field;
            _dpadListenSetter = setter;
            field.Text = "Listening...";
            _statusLabel.Text = $"Listening for {direction}... press a controller button or D-pad {direction}.";
            _coordinator.SetControlsBindingListenActive(true);
            _controllerTimer.Start();
        };
        var clearButton = CreateClearButton();
        clearButton.Click += (_, _) =>
        {
            // -1 marks the direction unbound, which HasAnyControllerDpadDirectionBound treats as
            // not bound.
            setter(-1);
            field.Text = ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(-1, null);
            _statusLabel.Text = $"{direction} binding cleared.";
        };

        return BindingRow(
            $"{direction} Direction",
            listenButton,
            clearButton,
            field,
            compactVerticalSpacing ? CreateCycleColumnSpacer() : null,
            compactVerticalSpacing);
    }

    private static UIElement ActionRow(string label, Action onClick) =>
        CreateActionButton(label, onClick);

    /// <summary>
    /// Lays the buttons out left to right with 8 pixels between them, each built with the default
    /// 180 pixel minimum width.
    /// </summary>
    private static UIElement CreateHorizontalActionRow(params (string Label, Action OnClick)[] actions)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        foreach ((var label, var onClick) in actions)
        {
            panel.Children.Add(CreateActionButton(label, onClick));
        }

        return panel;
    }

    private static Button CreateActionButton(string label, Action onClick, double minWidth = 180.0)
    {
        var button = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = minWidth,
            Padding = new Thickness(SettingsCardPadding, 6, SettingsCardPadding, 6)
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Starts a keyboard capture for one field. The field shows a prompt, a captured binding is
    /// written to the editor, the field and the status, and a cancel restores the value read when
    /// the listen began, or "None" if that value was null.
    /// </summary>
    private void BeginKeyboardListen(TextBox field, Func<string> getter, Action<string> setter, string label)
    {
        // Drops controller and D-pad listens, then cancels any earlier keyboard listen before the
        // shared listen fields are overwritten.
        ClearActiveListening(exceptKeyboard: true);
        _keyboardListen.Cancel();
        _listeningField = field;
        _listeningOriginal = getter();
        _listeningApply = setter;
        field.Text = "Press key...";
        _keyboardListen.BeginListen(
            binding =>
            {
                setter(binding);
                field.Text = binding;
                _statusLabel.Text = $"{label} set to {binding}.";
            },
            () =>
            {
                field.Text = _listeningOriginal ?? "None";
            });
    }

    /// <summary>
    /// Runs on each timer tick. A pending D-pad listen takes priority, and the method returns even
    /// when nothing was detected, so shortcut detection is not tried on that tick. Each Listen
    /// button clears the other kind of controller listen, so only one branch has state at a time.
    /// </summary>
    private void PollControllerListen()
    {
        if (_dpadListeningDirection is not null && _dpadListenSetter is not null)
        {
            if (_controllerCapture.TryDetectAnyDpadListenInput(_dpadListeningDirection, out var captureButtonNumber))
            {
                CompleteDpadListen(captureButtonNumber);
            }

            return;
        }

        // With no token, no shortcut listen is pending, so TryDetect is not called.
        if (_controllerListenToken is null || !_controllerCapture.TryDetect(out var binding))
        {
            return;
        }

        ApplyControllerListen(binding);
    }

    /// <summary>
    /// Stores the detected button, shows its formatted text, clears the D-pad state and stops
    /// polling. The state is cleared before ResumeGameSessionInputIfIdle runs so that check can see
    /// the capture as finished.
    /// </summary>
    private void CompleteDpadListen(int buttonNumber)
    {
        var directionLabel = _dpadListeningDirection ?? "D-pad";
        _dpadListenSetter?.Invoke(buttonNumber);
        if (_dpadListeningField is not null)
        {
            _dpadListeningField.Text =
                ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(buttonNumber, directionLabel);
        }

        _dpadListeningDirection = null;
        _dpadListeningField = null;
        _dpadListenSetter = null;
        _controllerTimer.Stop();
        ResumeGameSessionInputIfIdle();
        _statusLabel.Text = $"Bound {directionLabel} to {ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(buttonNumber, directionLabel)}.";
    }

    /// <summary>
    /// Writes the detected binding to the editor property named by the token. An unrecognised token
    /// stores nothing, but the field still shows the binding. The token and field are then cleared
    /// and polling stops.
    /// </summary>
    private void ApplyControllerListen(ControllerBindingState binding)
    {
        switch (_controllerListenToken)
        {
            case "SecondaryMenu":
                _editor.SecondaryMenu = binding;
                break;
            case "ChatModeToggle":
                _editor.ChatModeToggle = binding;
                break;
            case "EnableDisable":
                _editor.EnableDisable = binding;
                break;
            case "PresetCycle":
                _editor.PresetCycle = binding;
                break;
            case "PresetNext":
                _editor.PresetNext = binding;
                break;
            case "PresetPrevious":
                _editor.PresetPrevious = binding;
                break;
        }

        if (_listeningControllerField is not null)
        {
            _listeningControllerField.Text = ControlsKeybindsSettingsEditor.FormatControllerBinding(binding);
        }

        _controllerListenToken = null;
        _listeningControllerField = null;
        _controllerTimer.Stop();
        ResumeGameSessionInputIfIdle();
        _statusLabel.Text = "Controller button detected.";
    }

    /// <summary>
    /// Cancels every kind of listen except those the flags exempt. The timer is always stopped, so
    /// callers starting a controller listen must start it again afterward. Ends by lifting the
    /// coordinator's listen flag if nothing is left pending.
    /// </summary>
    private void ClearActiveListening(
        bool exceptKeyboard = false,
        bool exceptControllerShortcut = false,
        bool exceptDpad = false)
    {
        if (!exceptKeyboard)
        {
            _keyboardListen.Cancel();
            _listeningField = null;
            _listeningApply = null;
        }

        if (!exceptControllerShortcut)
        {
            _controllerListenToken = null;
            _listeningControllerField = null;
        }

        if (!exceptDpad)
        {
            _dpadListeningDirection = null;
            _dpadListeningField = null;
            _dpadListenSetter = null;
        }

        _controllerTimer.Stop();
        ResumeGameSessionInputIfIdle();
    }

    /// <summary>
    /// Lifts the coordinator's listen flag only when no D-pad, controller shortcut or keyboard
    /// listen state remains set.
    /// </summary>
    private void ResumeGameSessionInputIfIdle()
    {
        if (_dpadListeningDirection is null &&
            _controllerListenToken is null &&
            _listeningField is null)
        {
            _coordinator.SetControlsBindingListenActive(false);
        }
    }

    /// <summary>
    /// Read-only, fixed 28 pixel high field. Only code changes its text, through listen results,
    /// Clear and cancel restores.
    /// </summary>
    internal static TextBox CreateBindingField(string text)
    {
        var field = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            Height = BindingControlHeight,
            MinHeight = BindingControlHeight,
            MaxHeight = BindingControlHeight,
            MinWidth = FieldColumnWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        WinUiPageHelper.ApplyBindingFieldStyle(field);
        return field;
    }

    internal static Button CreateListenButton() =>
        new()
        {
            Content = "Listen",
            MinWidth = ListenButtonWidth,
            MinHeight = BindingControlHeight
        };

    internal static Button CreateClearButton() =>
        new()
        {
            Content = "Clear",
            MinWidth = ClearButtonWidth,
            MinHeight = BindingControlHeight
        };

    /// <summary>
    /// Four-column grid: a fixed 150 pixel label, Listen and Clear buttons sized to content, and a
    /// star field taking the remaining width. An optional fifth auto column holds a toggle, combo
    /// or spacer. Compact rows use 2 pixel vertical margins instead of 4.
    /// </summary>
    internal static Grid BindingRow(
        string label,
        Button listen,
        Button clear,
        TextBox field,
        FrameworkElement? rightColumn = null,
        bool compactVerticalSpacing = false)
    {
        var grid = new Grid
        {
            ColumnSpacing = 6,
            Margin = compactVerticalSpacing ? new Thickness(0, 2, 0, 2) : new Thickness(0, 4, 0, 4),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150.0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (rightColumn is not null)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        var text = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13
        };
        Grid.SetColumn(text, 0);
        listen.VerticalAlignment = VerticalAlignment.Center;
        clear.VerticalAlignment = VerticalAlignment.Center;
        field.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(listen, 1);
        Grid.SetColumn(clear, 2);
        Grid.SetColumn(field, 3);
        grid.Children.Add(text);
        grid.Children.Add(listen);
        grid.Children.Add(clear);
        grid.Children.Add(field);

        if (rightColumn is not null)
        {
            rightColumn.VerticalAlignment = VerticalAlignment.Center;
            rightColumn.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(rightColumn, 4);
            grid.Children.Add(rightColumn);
        }

        return grid;
    }

    /// <summary>
    /// Any direction other than "Up", "Left" or "Right" maps to Down. The four D-pad lookups below
    /// follow the same rule, so direction names must match these strings exactly.
    /// </summary>
    private Func<string> GetDpadKeyboardGetter(string direction) => direction switch
    {
        "Up" => () => _editor.DpadUpKeyboardKey,
        "Left" => () => _editor.DpadLeftKeyboardKey,
        "Right" => () => _editor.DpadRightKeyboardKey,
        _ => () => _editor.DpadDownKeyboardKey
    };

    private Action<string> GetDpadKeyboardSetter(string direction) => direction switch
    {
        "Up" => v => _editor.DpadUpKeyboardKey = v,
        "Left" => v => _editor.DpadLeftKeyboardKey = v,
        "Right" => v => _editor.DpadRightKeyboardKey = v,
        _ => v => _editor.DpadDownKeyboardKey = v
    };

    private Func<int> GetDpadControllerGetter(string direction) => direction switch
    {
        "Up" => () => _editor.DpadUpButtonNumber,
        "Left" => () => _editor.DpadLeftButtonNumber,
        "Right" => () => _editor.DpadRightButtonNumber,
        _ => () => _editor.DpadDownButtonNumber
    };

    private Action<int> GetDpadControllerSetter(string direction) => direction switch
    {
        "Up" => v => _editor.DpadUpButtonNumber = v,
        "Left" => v => _editor.DpadLeftButtonNumber = v,
        "Right" => v => _editor.DpadRightButtonNumber = v,
        _ => v => _editor.DpadDownButtonNumber = v
    };
    /// <summary>
    /// Shared by every input mode radio button so that they form one mutually exclusive group.
    /// </summary>
    private const string InputModeGroupName = "SetupWizardInputMode";
}
