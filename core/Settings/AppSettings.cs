using CustomQuickChats.Input;

namespace CustomQuickChats.Settings;

/// <summary>
/// Everything saved in settings.json.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// The product's web service (updates, support, licensing). A run points it at the stand-in.
    /// </summary>
    public string ServiceBaseUrl { get; set; } = "http://127.0.0.1:5057/";

    public bool QuickChatsEnabled { get; set; } = true;

    /// <summary>
    /// Public, Team or Party.
    /// </summary>
    public string ActiveChatMode { get; set; } = "Public";

    public bool HasShownFirstRunHelp { get; set; }

    public bool LaunchOnWindowsStartup { get; set; }

    public bool UseDarkTheme { get; set; } = true;

    public bool GameSessionCounterEnabled { get; set; }

    public string? SkippedUpdateVersion { get; set; }

    public string SetupWizardPreferredInputMode { get; set; } = "Controller";

    public int MenuTimeoutMs { get; set; } = 1800;

    public string? CurrentQuickChatPresetId { get; set; }

    public string? CurrentQuickChatPresetName { get; set; }

    /// <summary>
    /// Layer ("Normal", "Layer") -> category -> direction -> message.
    /// </summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Messages { get; set; } = DefaultMessages.Create();

    // Chat keys and the chat types the toggle cycles through.
    public string PublicChatKey { get; set; } = "T";

    public string TeamChatKey { get; set; } = "Y";

    public string PartyChatKey { get; set; } = "U";

    public bool EnablePublicChatType { get; set; } = true;

    public bool EnableTeamChatType { get; set; } = true;

    public bool EnablePartyChatType { get; set; } = true;

    // Controller bindings (XInput button numbers; -1 none).
    public ControllerBindingState ControllerSecondaryMenu { get; set; } = ControllerBindingState.None();

    public ControllerBindingState ControllerQuickChatsEnabledToggle { get; set; } = ControllerBindingState.None();

    public ControllerBindingState ControllerChatModeToggle { get; set; } = ControllerBindingState.None();

    public ControllerBindingState ControllerPresetCycle { get; set; } = ControllerBindingState.None();

    public ControllerBindingState ControllerPresetNext { get; set; } = ControllerBindingState.None();

    public ControllerBindingState ControllerPresetPrevious { get; set; } = ControllerBindingState.None();

    /// <summary>
    /// 0 hold, 1 single, 2 double, 3 triple press.
    /// </summary>
    public int ControllerSecondaryMenuActivationCount { get; set; } = 1;

    public int ControllerQuickChatsEnabledToggleClickCount { get; set; } = 1;

    public int ControllerChatModeToggleClickCount { get; set; } = 1;

    public int ControllerPresetCycleClickCount { get; set; } = 1;

    public int ControllerPresetNextClickCount { get; set; } = 1;

    public int ControllerPresetPreviousClickCount { get; set; } = 1;

    public int DpadUpButtonNumber { get; set; } = -1;

    public int DpadLeftButtonNumber { get; set; } = -1;

    public int DpadRightButtonNumber { get; set; } = -1;

    public int DpadDownButtonNumber { get; set; } = -1;

    // Keyboard bindings ("None" when unbound).
    public string SecondaryMenuHotkey { get; set; } = "None";

    public int SecondaryMenuActivationCount { get; set; } = 1;

    public string QuickChatsToggleHotkey { get; set; } = "None";

    public int QuickChatsEnabledToggleClickCount { get; set; } = 1;

    public string ChatModeToggleHotkey { get; set; } = "None";

    public int ChatModeToggleClickCount { get; set; } = 1;

    public string PresetCycleHotkey { get; set; } = "None";

    public int PresetCycleClickCount { get; set; } = 1;

    public string PresetNextHotkey { get; set; } = "None";

    public int PresetNextHotkeyClickCount { get; set; } = 1;

    public string PresetPreviousHotkey { get; set; } = "None";

    public int PresetPreviousHotkeyClickCount { get; set; } = 1;

    public string DpadUpKeyboardKey { get; set; } = "None";

    public string DpadLeftKeyboardKey { get; set; } = "None";

    public string DpadRightKeyboardKey { get; set; } = "None";

    public string DpadDownKeyboardKey { get; set; } = "None";

    // Game Session Counter hotkeys.
    public string GameSessionCounterUnlockHotkey { get; set; } = ControlsKeybindsSettingsEditor.DefaultGameSessionCounterUnlockHotkey;

    public string GameSessionCounterCommitHotkey { get; set; } = ControlsKeybindsSettingsEditor.DefaultGameSessionCounterCommitHotkey;

    // Chimes.
    public int SoundMasterVolumePercent { get; set; } = 100;

    public bool PlaySecondaryMenuSound { get; set; } = true;

    public bool PlayQuickChatsEnabledSound { get; set; } = true;

    public bool PlayQuickChatsDisabledSound { get; set; } = true;

    public bool PlayQuickChatsEnabledToggleSound { get; set; } = true;

    public bool PlayPublicChatModeSound { get; set; } = true;

    public bool PlayTeamChatModeSound { get; set; } = true;

    public bool PlayPartyChatModeSound { get; set; } = true;

    public bool PlayChatModeToggleSound { get; set; } = true;

    public bool PlayPresetSwitchSound { get; set; } = true;

    public int SoundSecondaryMenuVolumePercent { get; set; } = 100;

    public int SoundQuickChatsEnabledVolumePercent { get; set; } = 100;

    public int SoundQuickChatsDisabledVolumePercent { get; set; } = 100;

    public int SoundQuickChatsEnabledToggleVolumePercent { get; set; } = 100;

    public int SoundPublicChatModeVolumePercent { get; set; } = 100;

    public int SoundTeamChatModeVolumePercent { get; set; } = 100;

    public int SoundPartyChatModeVolumePercent { get; set; } = 100;

    public int SoundChatModeToggleVolumePercent { get; set; } = 100;

    public int SoundPresetSwitchVolumePercent { get; set; } = 100;
}
