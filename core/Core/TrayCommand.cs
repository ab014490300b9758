namespace CustomQuickChats.Core;

public enum TrayCommand
{
    ToggleEnabled,
    NextPreset,
    SwitchChatType,
    OpenControlsKeybinds,
    ControlsKeybindsSettings,
    OpenQuickChatsEditor,
    OpenOptions,
    OpenBackupRestore,
    OpenInstructions,
    OpenGettingStarted,
    CheckForAppUpdates,
    SendSupportEmail,
    OpenActivate,
    OpenAbout,
    Exit
}

/// <summary>
/// What the tray menu shows: the enabled check, the current preset and the chat type.
/// </summary>
public sealed record TrayMenuState(bool IsEnabled, string CurrentPresetName, string ChatType);
