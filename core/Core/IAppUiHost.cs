namespace CustomQuickChats.Core;

/// <summary>
/// The UI host the coordinator drives: windows, tray, messages and the UI thread.
/// </summary>
public interface IAppUiHost
{
    /// <summary>
    /// Runs the action on the UI thread.
    /// </summary>
    void Dispatch(Action action);

    void ShowMessage(AppMessageRequest request);

    void OpenWindow(AppWindowKind kind, object? context = null);

    void UpdateTrayMenu(TrayMenuState state);

    void ShowBalloon(string title, string message, AppBalloonIcon icon = AppBalloonIcon.Info);

    void ExitApplication();

    void OnKeyboardListenStarted();

    void OnKeyboardListenFinished();

    void OnSettingsSaved();
}

public enum AppWindowKind
{
    About,
    LicenseActivation,
    QuickChatEditor,
    ControlsKeybinds,
    Options,
    BackupRestore,
    GettingStarted,
    HowToUse,
    SupportContact,
    UpdateAvailable,
    NoUpdate,
    UpdatesOverview,
    CheckForUpdates
}

public enum AppBalloonIcon
{
    Info,
    Warning,
    Error
}

public sealed class AppMessageRequest
{
    public string Title { get; init; } = "Custom Quick Chats";

    public string Message { get; init; } = string.Empty;
}
