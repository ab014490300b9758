using CustomQuickChats.Input;

namespace CustomQuickChats.Settings;

/// <summary>
/// The bindings the Setup Wizard and Controls / Keybinds edit, copied from and back to <see cref="AppSettings"/>.
/// </summary>
public sealed class ControlsKeybindsSettingsEditor
{
    public const string DefaultGameSessionCounterUnlockHotkey = "Plus+Minus";
    public const string DefaultGameSessionCounterCommitHotkey = "Enter";

    private static readonly Dictionary<int, string> ButtonNames = new()
    {
        [0] = "D-pad Up", [1] = "D-pad Down", [2] = "D-pad Left", [3] = "D-pad Right",
        [4] = "Start", [5] = "Back", [6] = "LS", [7] = "RS", [8] = "LB", [9] = "RB",
        [12] = "A", [13] = "B", [14] = "X", [15] = "Y"
    };

    public ControlsKeybindsSettingsEditor()
    {
        LoadFrom(new AppSettings());
    }

    public string PublicChatKey { get; set; } = "None";
    public string TeamChatKey { get; set; } = "None";
    public string PartyChatKey { get; set; } = "None";
    public bool EnablePublicChatType { get; set; }
    public bool EnableTeamChatType { get; set; }
    public bool EnablePartyChatType { get; set; }

    public ControllerBindingState SecondaryMenu { get; set; } = ControllerBindingState.None();
    public ControllerBindingState EnableDisable { get; set; } = ControllerBindingState.None();
    public ControllerBindingState ChatModeToggle { get; set; } = ControllerBindingState.None();
    public ControllerBindingState PresetCycle { get; set; } = ControllerBindingState.None();
    public ControllerBindingState PresetNext { get; set; } = ControllerBindingState.None();
    public ControllerBindingState PresetPrevious { get; set; } = ControllerBindingState.None();
    public int ControllerSecondaryMenuActivationCount { get; set; }
    public int ControllerQuickChatsEnabledToggleClickCount { get; set; }
    public int ControllerChatModeToggleClickCount { get; set; }
    public int ControllerPresetCycleClickCount { get; set; }
    public int ControllerPresetNextClickCount { get; set; }
    public int ControllerPresetPreviousClickCount { get; set; }
    public int DpadUpButtonNumber { get; set; }
    public int DpadLeftButtonNumber { get; set; }
    public int DpadRightButtonNumber { get; set; }
    public int DpadDownButtonNumber { get; set; }

    public string SecondaryMenuHotkey { get; set; } = "None";
    public int SecondaryMenuActivationCount { get; set; }
    public string QuickChatsToggleHotkey { get; set; } = "None";
    public int QuickChatsEnabledToggleClickCount { get; set; }
    public string ChatModeToggleHotkey { get; set; } = "None";
    public int ChatModeToggleClickCount { get; set; }
    public string PresetCycleHotkey { get; set; } = "None";
    public int PresetCycleClickCount { get; set; }
    public string PresetNextHotkey { get; set; } = "None";
    public int PresetNextHotkeyClickCount { get; set; }
    public string PresetPreviousHotkey { get; set; } = "None";
    public int PresetPreviousHotkeyClickCount { get; set; }
    public string DpadUpKeyboardKey { get; set; } = "None";
    public string DpadLeftKeyboardKey { get; set; } = "None";
    public string DpadRightKeyboardKey { get; set; } = "None";
    public string DpadDownKeyboardKey { get; set; } = "None";

    public string GameSessionCounterUnlockHotkey { get; set; } = DefaultGameSessionCounterUnlockHotkey;
    public string GameSessionCounterCommitHotkey { get; set; } = DefaultGameSessionCounterCommitHotkey;

    public void LoadFrom(AppSettings s)
    {
        PublicChatKey = NormalizeBlankToNone(s.PublicChatKey);
        TeamChatKey = NormalizeBlankToNone(s.TeamChatKey);
        PartyChatKey = NormalizeBlankToNone(s.PartyChatKey);
        EnablePublicChatType = s.EnablePublicChatType;
        EnableTeamChatType = s.EnableTeamChatType;
        EnablePartyChatType = s.EnablePartyChatType;

        SecondaryMenu = Copy(s.ControllerSecondaryMenu);
        EnableDisable = Copy(s.ControllerQuickChatsEnabledToggle);
        ChatModeToggle = Copy(s.ControllerChatModeToggle);
        PresetCycle = Copy(s.ControllerPresetCycle);
        PresetNext = Copy(s.ControllerPresetNext);
        PresetPrevious = Copy(s.ControllerPresetPrevious);
        ControllerSecondaryMenuActivationCount = s.ControllerSecondaryMenuActivationCount;
        ControllerQuickChatsEnabledToggleClickCount = s.ControllerQuickChatsEnabledToggleClickCount;
        ControllerChatModeToggleClickCount = s.ControllerChatModeToggleClickCount;
        ControllerPresetCycleClickCount = s.ControllerPresetCycleClickCount;
        ControllerPresetNextClickCount = s.ControllerPresetNextClickCount;
        ControllerPresetPreviousClickCount = s.ControllerPresetPreviousClickCount;
        DpadUpButtonNumber = s.DpadUpButtonNumber;
        DpadLeftButtonNumber = s.DpadLeftButtonNumber;
        DpadRightButtonNumber = s.DpadRightButtonNumber;
        DpadDownButtonNumber = s.DpadDownButtonNumber;

        SecondaryMenuHotkey = NormalizeBlankToNone(s.SecondaryMenuHotkey);
        SecondaryMenuActivationCount = s.SecondaryMenuActivationCount;
        QuickChatsToggleHotkey = NormalizeBlankToNone(s.QuickChatsToggleHotkey);
        QuickChatsEnabledToggleClickCount = s.QuickChatsEnabledToggleClickCount;
        ChatModeToggleHotkey = NormalizeBlankToNone(s.ChatModeToggleHotkey);
        ChatModeToggleClickCount = s.ChatModeToggleClickCount;
        PresetCycleHotkey = NormalizeBlankToNone(s.PresetCycleHotkey);
        PresetCycleClickCount = s.PresetCycleClickCount;
        PresetNextHotkey = NormalizeBlankToNone(s.PresetNextHotkey);
        PresetNextHotkeyClickCount = s.PresetNextHotkeyClickCount;
        PresetPreviousHotkey = NormalizeBlankToNone(s.PresetPreviousHotkey);
        PresetPreviousHotkeyClickCount = s.PresetPreviousHotkeyClickCount;
        DpadUpKeyboardKey = NormalizeBlankToNone(s.DpadUpKeyboardKey);
        DpadLeftKeyboardKey = NormalizeBlankToNone(s.DpadLeftKeyboardKey);
        DpadRightKeyboardKey = NormalizeBlankToNone(s.DpadRightKeyboardKey);
        DpadDownKeyboardKey = NormalizeBlankToNone(s.DpadDownKeyboardKey);

        GameSessionCounterUnlockHotkey = NormalizeBlankToNone(s.GameSessionCounterUnlockHotkey);
        GameSessionCounterCommitHotkey = NormalizeBlankToNone(s.GameSessionCounterCommitHotkey);
    }

    public void ApplyTo(AppSettings s)
    {
        s.PublicChatKey = NormalizeBlankToNone(PublicChatKey);
        s.TeamChatKey = NormalizeBlankToNone(TeamChatKey);
        s.PartyChatKey = NormalizeBlankToNone(PartyChatKey);
        s.EnablePublicChatType = EnablePublicChatType;
        s.EnableTeamChatType = EnableTeamChatType;
        s.EnablePartyChatType = EnablePartyChatType;

        s.ControllerSecondaryMenu = Copy(SecondaryMenu);
        s.ControllerQuickChatsEnabledToggle = Copy(EnableDisable);
        s.ControllerChatModeToggle = Copy(ChatModeToggle);
        s.ControllerPresetCycle = Copy(PresetCycle);
        s.ControllerPresetNext = Copy(PresetNext);
        s.ControllerPresetPrevious = Copy(PresetPrevious);
        s.ControllerSecondaryMenuActivationCount = ControllerSecondaryMenuActivationCount;
        s.ControllerQuickChatsEnabledToggleClickCount = ControllerQuickChatsEnabledToggleClickCount;
        s.ControllerChatModeToggleClickCount = ControllerChatModeToggleClickCount;
        s.ControllerPresetCycleClickCount = ControllerPresetCycleClickCount;
        s.ControllerPresetNextClickCount = ControllerPresetNextClickCount;
        s.ControllerPresetPreviousClickCount = ControllerPresetPreviousClickCount;
        s.DpadUpButtonNumber = DpadUpButtonNumber;
        s.DpadLeftButtonNumber = DpadLeftButtonNumber;
        s.DpadRightButtonNumber = DpadRightButtonNumber;
        s.DpadDownButtonNumber = DpadDownButtonNumber;

        s.SecondaryMenuHotkey = NormalizeBlankToNone(SecondaryMenuHotkey);
        s.SecondaryMenuActivationCount = SecondaryMenuActivationCount;
        s.QuickChatsToggleHotkey = NormalizeBlankToNone(QuickChatsToggleHotkey);
        s.QuickChatsEnabledToggleClickCount = QuickChatsEnabledToggleClickCount;
        s.ChatModeToggleHotkey = NormalizeBlankToNone(ChatModeToggleHotkey);
        s.ChatModeToggleClickCount = ChatModeToggleClickCount;
        s.PresetCycleHotkey = NormalizeBlankToNone(PresetCycleHotkey);
        s.PresetCycleClickCount = PresetCycleClickCount;
        s.PresetNextHotkey = NormalizeBlankToNone(PresetNextHotkey);
        s.PresetNextHotkeyClickCount = PresetNextHotkeyClickCount;
        s.PresetPreviousHotkey = NormalizeBlankToNone(PresetPreviousHotkey);
        s.PresetPreviousHotkeyClickCount = PresetPreviousHotkeyClickCount;
        s.DpadUpKeyboardKey = NormalizeBlankToNone(DpadUpKeyboardKey);
        s.DpadLeftKeyboardKey = NormalizeBlankToNone(DpadLeftKeyboardKey);
        s.DpadRightKeyboardKey = NormalizeBlankToNone(DpadRightKeyboardKey);
        s.DpadDownKeyboardKey = NormalizeBlankToNone(DpadDownKeyboardKey);

        s.GameSessionCounterUnlockHotkey = NormalizeBlankToNone(GameSessionCounterUnlockHotkey);
        s.GameSessionCounterCommitHotkey = NormalizeBlankToNone(GameSessionCounterCommitHotkey);
    }

    /// <summary>
    /// First run: every binding the wizard asks for None (-1), press counts and chat-type toggles back to their defaults.
    /// </summary>
    public void ResetBindingsForWizard()
    {
        LoadFrom(new AppSettings());
        PublicChatKey = TeamChatKey = PartyChatKey = "None";
    }

    public bool HasAtLeastOneChatTypeEnabled() =>
        EnablePublicChatType || EnableTeamChatType || EnablePartyChatType;

    public static string NormalizeBlankToNone(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "None" : value.Trim();

    public static string FormatControllerBinding(ControllerBindingState? binding) =>
        FormatButton(binding?.ButtonNumber ?? -1);

    /// <summary>
    /// The button bound to a trigger direction; "None" for -1.
    /// </summary>
    public static string FormatDpadControllerBinding(int buttonNumber, string? direction) =>
        FormatButton(buttonNumber);

    private static string FormatButton(int buttonNumber) =>
        buttonNumber < 0 ? "None"
        : ButtonNames.TryGetValue(buttonNumber, out var name) ? name
        : $"Button {buttonNumber}";

    private static ControllerBindingState Copy(ControllerBindingState? binding) =>
        new() { ButtonNumber = binding?.ButtonNumber ?? -1 };
}
