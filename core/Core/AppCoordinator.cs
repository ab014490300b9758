using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using CustomQuickChats.Licensing;
using CustomQuickChats.Settings;
using CustomQuickChats.Support;
using CustomQuickChats.Updates;
using CustomQuickChats.Utilities;

namespace CustomQuickChats.Core;

/// <summary>
/// Owns the settings and the services, and carries out tray commands through the UI host.
/// </summary>
public sealed class AppCoordinator : IDisposable
{
    private const string AppName = "Custom Quick Chats";
    private static readonly string[] ChatTypes = ["Public", "Team", "Party"];

    private readonly IAppUiHost _host;
    private readonly AppPaths _paths;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public AppCoordinator(IAppUiHost host, AppPaths paths)
    {
        _host = host;
        _paths = paths;
        Logger = new AppLogger(paths.LogPath);
        SettingsService = new SettingsService(paths.SettingsPath, Logger);
        Settings = SettingsService.LoadOrCreate();
        AppUpdateService = new AppUpdateService(() => Settings, host.ExitApplication, _httpClient);
        SupportApiClient = new SupportApiClient(() => Settings, _httpClient);
        LicenseStateService = new LicenseStateService(paths.LicensePath);
        LicenseApiClient = new LicenseApiClient(() => Settings, LicenseStateService, _httpClient);
    }

    public AppLogger Logger { get; }

    public SettingsService SettingsService { get; }

    /// <summary>
    /// The settings as last loaded; replaced by <see cref="ReloadSettings"/>.
    /// </summary>
    public AppSettings Settings { get; private set; }

    public AppUpdateService AppUpdateService { get; }

    public SupportApiClient SupportApiClient { get; }

    public LicenseStateService LicenseStateService { get; }

    public LicenseApiClient LicenseApiClient { get; }

    /// <summary>
    /// True while a Controls / Keybinds page listens for a key or button.
    /// </summary>
    public bool IsControlsBindingListenActive { get; private set; }

    /// <summary>
    /// Shows the tray state, opens the Setup Wizard on first run and starts one background update check.
    /// The returned task is that check.
    /// </summary>
    public Task Start()
    {
        Logger.Info($"{AppName} {AppUpdateService.CurrentVersionLabel} started.");
        PushTrayState();
        if (!Settings.HasShownFirstRunHelp)
        {
            _host.OpenWindow(AppWindowKind.GettingStarted, new GettingStartedRequest { FirstRunMode = true });
        }

        return Task.Run(async () =>
        {
            var result = await AppUpdateService.CheckForUpdatesAsync();
            if (!result.IsReachable)
            {
                Logger.Info("Startup update check failed: " + result.ErrorMessage);
            }
            else if (result.IsUpdateAvailable &&
                     !string.Equals(result.Release!.Version, Settings.SkippedUpdateVersion, StringComparison.OrdinalIgnoreCase))
            {
                _host.Dispatch(() => _host.OpenWindow(AppWindowKind.UpdateAvailable, new UpdatePromptRequest { CheckResult = result }));
            }
        });
    }

    public void HandleTrayCommand(TrayCommand command)
    {
        switch (command)
        {
            case TrayCommand.ToggleEnabled:
                ChangeSettings(s => s.QuickChatsEnabled = !s.QuickChatsEnabled,
                    s => s.QuickChatsEnabled ? "Quick chats enabled." : "Quick chats disabled.");
                break;
            case TrayCommand.NextPreset:
                NextPreset();
                break;
            case TrayCommand.SwitchChatType:
                ChangeSettings(
                    s => s.ActiveChatMode = NextEnabled(ChatTypes, IndexOf(ChatTypes, t => t, s.ActiveChatMode), t => IsChatTypeEnabled(s, t))
                        ?? s.ActiveChatMode,
                    s => $"Chat type: {s.ActiveChatMode}");
                break;
            case TrayCommand.OpenControlsKeybinds:
            case TrayCommand.ControlsKeybindsSettings:
                OpenControlsKeybinds(new ControlsKeybindsOpenRequest());
                break;
            case TrayCommand.OpenQuickChatsEditor:
                _host.OpenWindow(AppWindowKind.QuickChatEditor);
                break;
            case TrayCommand.OpenOptions:
                _host.OpenWindow(AppWindowKind.Options);
                break;
            case TrayCommand.OpenBackupRestore:
                _host.OpenWindow(AppWindowKind.BackupRestore);
                break;
            case TrayCommand.OpenInstructions:
                _host.OpenWindow(AppWindowKind.HowToUse);
                break;
            case TrayCommand.OpenGettingStarted:
                _host.OpenWindow(AppWindowKind.GettingStarted, new GettingStartedRequest());
                break;
            case TrayCommand.CheckForAppUpdates:
                _ = CheckForAppUpdatesAsync();
                break;
            case TrayCommand.SendSupportEmail:
                _host.OpenWindow(AppWindowKind.SupportContact);
                break;
            case TrayCommand.OpenActivate:
                _host.OpenWindow(AppWindowKind.LicenseActivation, new LicenseActivationRequest());
                break;
            case TrayCommand.OpenAbout:
                _host.OpenWindow(AppWindowKind.About);
                break;
            case TrayCommand.Exit:
                _host.ExitApplication();
                break;
        }
    }

    public void OpenControlsKeybinds(ControlsKeybindsOpenRequest request) =>
        _host.OpenWindow(AppWindowKind.ControlsKeybinds, request);

    /// <summary>
    /// Takes up settings.json again, applies Windows startup (installed copy only) and pushes the tray state.
    /// There is no input engine in this code, so <paramref name="restartInput"/> changes nothing.
    /// </summary>
    public void ReloadSettings(bool showToast = true, bool restartInput = true)
    {
        Settings = SettingsService.LoadOrCreate();
        if (!AppLaunchMode.IsDevInstance && Settings.LaunchOnWindowsStartup != WindowsStartupLaunchService.IsEnabled())
        {
            WindowsStartupLaunchService.SetEnabled(Settings.LaunchOnWindowsStartup);
        }

        PushTrayState();
        Logger.Info("Settings reloaded.");
        if (showToast)
        {
            _host.ShowBalloon(AppName, "Settings applied.");
        }
    }

    public void SetControlsBindingListenActive(bool active)
    {
        IsControlsBindingListenActive = active;
        Logger.Info("Controls binding listen " + (active ? "started." : "finished."));
    }

    /// <summary>
    /// Writes SupportReports/support-report-yyyyMMdd-HHmmss.txt (never the licence key); null on failure.
    /// </summary>
    public string? TryWriteSupportReport()
    {
        try
        {
            var license = LicenseStateService.Load();
            var licenseStatus = LicenseStateService.IsActiveLicense(license) ? "active"
                : LicenseStateService.IsActiveTrial(license) ? $"trial, {LicenseStateService.GetTrialDaysRemaining(license)} day(s) left"
                : LicenseStateService.HasTrialExpired(license) ? "trial ended"
                : "not activated";
            var installer = InstallerStatusReader.TryReadLatest(_paths.InstallerStatusPath);
            var logTail = File.Exists(_paths.LogPath) ? File.ReadLines(_paths.LogPath).TakeLast(200) : [];

            var report = new StringBuilder()
                .AppendLine($"{AppName} support report ({DateTime.Now:yyyy-MM-dd HH:mm:ss})")
                .AppendLine("Version: " + AppUpdateService.CurrentVersionLabel)
                .AppendLine("OS: " + RuntimeInformation.OSDescription)
                .AppendLine("Runtime: " + RuntimeInformation.FrameworkDescription)
                .AppendLine("License: " + licenseStatus)
                .AppendLine("Installer: " + (installer is null ? "no status recorded"
                    : $"{installer.Version}, overlay installed: {installer.IsOverlayInstalled}"))
                .AppendLine().AppendLine("Settings:")
                .AppendLine(JsonSerializer.Serialize(Settings, new JsonSerializerOptions { WriteIndented = true }))
                .AppendLine().AppendLine("Log (last lines):")
                .AppendJoin(Environment.NewLine, logTail)
                .ToString();

            Directory.CreateDirectory(_paths.SupportReportsDirectory);
            var path = Path.Combine(_paths.SupportReportsDirectory, $"support-report-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, report);
            Logger.Info("Support report written: " + path);
            return path;
        }
        catch (Exception ex)
        {
            Logger.Error("Could not write the support report.", ex);
            return null;
        }
    }

    public void Dispose()
    {
        Logger.Info($"{AppName} exiting.");
        _httpClient.Dispose();
    }

    private async Task CheckForAppUpdatesAsync()
    {
        var result = await AppUpdateService.CheckForUpdatesAsync();
        _host.Dispatch(() =>
        {
            if (result.IsUpdateAvailable)
            {
                _host.OpenWindow(AppWindowKind.UpdateAvailable, new UpdatePromptRequest { CheckResult = result });
            }
            else
            {
                _host.OpenWindow(AppWindowKind.CheckForUpdates, new UpdatesStatusRequest { CheckResult = result });
            }
        });
    }

    /// <summary>
    /// Makes the next enabled preset (wrapping) the current one.
    /// </summary>
    private void NextPreset()
    {
        var settings = SettingsService.LoadOrCreate();
        var presets = new QuickChatPresetService(_paths.PresetsPath, Logger).LoadOrCreate(settings.Messages).Presets;
        var next = NextEnabled(presets, IndexOf(presets, p => p.Id, settings.CurrentQuickChatPresetId), p => p.Enabled);
        if (next is null)
        {
            _host.ShowBalloon(AppName, "No preset is enabled.", AppBalloonIcon.Warning);
            return;
        }

        ChangeSettings(s =>
        {
            s.CurrentQuickChatPresetId = next.Id;
            s.CurrentQuickChatPresetName = next.Name;
            s.Messages = QuickChatPresetService.CloneAndNormalizeMessages(next.Messages);
        }, _ => $"Preset: {next.Name}", settings);
    }

    private void ChangeSettings(Action<AppSettings> change, Func<AppSettings, string> balloon, AppSettings? settings = null)
    {
        settings ??= SettingsService.LoadOrCreate();
        change(settings);
        SettingsService.Save(settings);
        ReloadSettings(showToast: false, restartInput: false);
        _host.ShowBalloon(AppName, balloon(settings));
    }

    private void PushTrayState() =>
        _host.UpdateTrayMenu(new TrayMenuState(
            Settings.QuickChatsEnabled,
            Settings.CurrentQuickChatPresetName ?? string.Empty,
            Settings.ActiveChatMode));

    private static bool IsChatTypeEnabled(AppSettings settings, string chatType) => chatType switch
    {
        "Public" => settings.EnablePublicChatType,
        "Team" => settings.EnableTeamChatType,
        _ => settings.EnablePartyChatType
    };

    private static int IndexOf<T>(IReadOnlyList<T> items, Func<T, string?> key, string? value)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (string.Equals(key(items[i]), value, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The first enabled item after <paramref name="current"/>, wrapping (the current one last); null when none is enabled.
    /// </summary>
    private static T? NextEnabled<T>(IReadOnlyList<T> items, int current, Func<T, bool> isEnabled) where T : class
    {
        for (var step = 1; step <= items.Count; step++)
        {
            var item = items[(current + step + items.Count) % items.Count];
            if (isEnabled(item))
            {
                return item;
            }
        }

        return null;
    }
}
