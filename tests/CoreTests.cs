using CustomQuickChats.Core;
using CustomQuickChats.Licensing;
using CustomQuickChats.Settings;
using CustomQuickChats.Updates;
using CustomQuickChats.Utilities;

namespace CustomQuickChats.Tests;

public sealed class CoreTests : IClassFixture<ServiceStubFixture>, IDisposable
{
    private readonly ServiceStubFixture _stub;
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory("cqc-core-").FullName);
    private readonly RecordingHost _host = new();
    private readonly string _deadUrl = $"http://127.0.0.1:{ServiceStubFixture.GetFreePort()}/";
    private AppCoordinator? _coordinator;

    public CoreTests(ServiceStubFixture stub) => _stub = stub;

    public void Dispose()
    {
        _coordinator?.Dispose();
        Directory.Delete(_paths.AppDataDirectory, recursive: true);
    }

    /// <summary>Writes settings.json (service at <paramref name="baseUrl"/>, dead by default) and creates the coordinator.</summary>
    private AppCoordinator CreateCoordinator(Action<AppSettings>? configure = null, string? baseUrl = null)
    {
        var settings = new AppSettings { ServiceBaseUrl = baseUrl ?? _deadUrl, HasShownFirstRunHelp = true };
        configure?.Invoke(settings);
        new SettingsService(_paths.SettingsPath).Save(settings);
        return _coordinator = new AppCoordinator(_host, _paths);
    }

    private AppSettings SavedSettings() => new SettingsService(_paths.SettingsPath).LoadOrCreate();

    [Theory]
    [InlineData(TrayCommand.OpenQuickChatsEditor, AppWindowKind.QuickChatEditor)]
    [InlineData(TrayCommand.OpenOptions, AppWindowKind.Options)]
    [InlineData(TrayCommand.OpenBackupRestore, AppWindowKind.BackupRestore)]
    [InlineData(TrayCommand.OpenInstructions, AppWindowKind.HowToUse)]
    [InlineData(TrayCommand.OpenGettingStarted, AppWindowKind.GettingStarted)]
    [InlineData(TrayCommand.SendSupportEmail, AppWindowKind.SupportContact)]
    [InlineData(TrayCommand.OpenActivate, AppWindowKind.LicenseActivation)]
    [InlineData(TrayCommand.OpenAbout, AppWindowKind.About)]
    [InlineData(TrayCommand.OpenControlsKeybinds, AppWindowKind.ControlsKeybinds)]
    [InlineData(TrayCommand.ControlsKeybindsSettings, AppWindowKind.ControlsKeybinds)]
    public void WindowCommandsOpenTheirWindowWithItsRequest(TrayCommand command, AppWindowKind kind)
    {
        CreateCoordinator().HandleTrayCommand(command);

        var (openedKind, context) = Assert.Single(_host.Windows);
        Assert.Equal(kind, openedKind);
        switch (kind)
        {
            case AppWindowKind.GettingStarted:
                Assert.False(Assert.IsType<GettingStartedRequest>(context).FirstRunMode);
                break;
            case AppWindowKind.ControlsKeybinds:
                Assert.Null(Assert.IsType<ControlsKeybindsOpenRequest>(context).InitialMainTabIndex);
                break;
            case AppWindowKind.LicenseActivation:
                Assert.IsType<LicenseActivationRequest>(context);
                break;
        }

        Assert.Equal(0, _host.ExitCount);
    }

    [Fact]
    public void ExitCommandAndUpdateInstallerExitThroughTheHost()
    {
        var coordinator = CreateCoordinator();

        coordinator.HandleTrayCommand(TrayCommand.Exit);
        coordinator.AppUpdateService.LaunchInstallerAndExit(Environment.ProcessPath!);

        Assert.Equal(2, _host.ExitCount);
        Assert.Empty(_host.Windows);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task StartShowsTrayStateAndOpensTheWizardInFirstRunModeOnlyUntilHelpWasShown(bool helpShown, bool expectWizard)
    {
        var coordinator = CreateCoordinator(s =>
        {
            s.HasShownFirstRunHelp = helpShown;
            s.CurrentQuickChatPresetName = "Ranked";
        });

        await coordinator.Start();

        Assert.Equal(new TrayMenuState(true, "Ranked", "Public"), Assert.Single(_host.TrayStates));
        if (expectWizard)
        {
            var (kind, context) = Assert.Single(_host.Windows);
            Assert.Equal(AppWindowKind.GettingStarted, kind);
            Assert.True(Assert.IsType<GettingStartedRequest>(context).FirstRunMode);
        }
        else
        {
            Assert.Empty(_host.Windows);
        }
    }

    [Fact]
    public void ToggleEnabledFlipsSavesAndAnnounces()
    {
        var coordinator = CreateCoordinator();

        coordinator.HandleTrayCommand(TrayCommand.ToggleEnabled);

        Assert.False(SavedSettings().QuickChatsEnabled);
        Assert.False(coordinator.Settings.QuickChatsEnabled);
        Assert.False(_host.TrayStates[^1].IsEnabled);
        Assert.Equal("Quick chats disabled.", Assert.Single(_host.Balloons));
    }

    [Fact]
    public void NextPresetSkipsDisabledPresetsWrapsAndAppliesTheMessages()
    {
        var presetService = new QuickChatPresetService(_paths.PresetsPath);
        var presets = new[] { ("A", true), ("B", false), ("C", true), ("D", false) }
            .Select(p =>
            {
                var preset = presetService.CreatePreset(p.Item1, DefaultMessages.Create());
                preset.Enabled = p.Item2;
                preset.Messages["Normal"]["Up"]["Up"] = "From " + p.Item1;
                return preset;
            })
            .ToList();
        presetService.Save(new QuickChatPresetLibrary { Presets = presets });
        var coordinator = CreateCoordinator(s => s.CurrentQuickChatPresetId = presets[0].Id);

        coordinator.HandleTrayCommand(TrayCommand.NextPreset);
        var afterFirst = SavedSettings();
        coordinator.HandleTrayCommand(TrayCommand.NextPreset);

        Assert.Equal(presets[2].Id, afterFirst.CurrentQuickChatPresetId);
        Assert.Equal("C", afterFirst.CurrentQuickChatPresetName);
        Assert.Equal("From C", afterFirst.Messages["Normal"]["Up"]["Up"]);
        Assert.Equal(presets[0].Id, SavedSettings().CurrentQuickChatPresetId);
        Assert.Equal("From A", coordinator.Settings.Messages["Normal"]["Up"]["Up"]);
        Assert.Equal(["C", "A"], _host.TrayStates.Select(t => t.CurrentPresetName).Distinct());
        Assert.Equal(["Preset: C", "Preset: A"], _host.Balloons);
    }

    [Fact]
    public void SwitchChatTypeSkipsDisabledChatTypesAndWraps()
    {
        var coordinator = CreateCoordinator(s => s.EnableTeamChatType = false);

        coordinator.HandleTrayCommand(TrayCommand.SwitchChatType);
        var afterFirst = SavedSettings().ActiveChatMode;
        coordinator.HandleTrayCommand(TrayCommand.SwitchChatType);

        Assert.Equal("Party", afterFirst);
        Assert.Equal("Public", SavedSettings().ActiveChatMode);
        Assert.Equal("Public", _host.TrayStates[^1].ChatType);
        Assert.Equal(["Chat type: Party", "Chat type: Public"], _host.Balloons);
    }

    [Theory]
    [InlineData("999.0.0", true, AppWindowKind.UpdateAvailable)]
    [InlineData("0.0.0", true, AppWindowKind.CheckForUpdates)]
    [InlineData("999.0.0", false, AppWindowKind.CheckForUpdates)]
    public async Task CheckForAppUpdatesOpensTheUpdatePromptOrTheStatus(string release, bool serverUp, AppWindowKind expected)
    {
        _stub.WriteReleases((release, "stable"));
        var coordinator = CreateCoordinator(baseUrl: serverUp ? _stub.BaseUrl : null);

        coordinator.HandleTrayCommand(TrayCommand.CheckForAppUpdates);
        var (kind, context) = await _host.WaitForWindowAsync();

        Assert.Equal(expected, kind);
        var result = context switch
        {
            UpdatePromptRequest prompt => prompt.CheckResult,
            UpdatesStatusRequest status => status.CheckResult!,
            _ => throw new InvalidOperationException("Unexpected request " + context),
        };
        Assert.Equal(serverUp, result.IsReachable);
        Assert.Equal(expected == AppWindowKind.UpdateAvailable, result.IsUpdateAvailable);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task StartOffersAnUpdateUnlessThatVersionWasSkipped(bool skip, bool expectPrompt)
    {
        _stub.WriteReleases(("999.0.0", "stable"));
        var coordinator = CreateCoordinator(baseUrl: _stub.BaseUrl);
        if (skip)
        {
            // As the update prompt's "Not Now" does it.
            var settings = coordinator.SettingsService.LoadOrCreate();
            coordinator.AppUpdateService.MarkUpdateSkipped(settings, "999.0.0");
            coordinator.SettingsService.Save(settings);
            coordinator.ReloadSettings(showToast: false);
        }

        await coordinator.Start();

        Assert.Equal(expectPrompt, _host.Windows.Any(w =>
            w.Kind == AppWindowKind.UpdateAvailable &&
            ((UpdatePromptRequest)w.Context!).CheckResult.Release!.Version == "999.0.0"));
        Assert.Equal(expectPrompt ? 1 : 0, _host.Windows.Count);
    }

    [Fact]
    public void ReloadSettingsTakesUpAChangedFileAndToastsOnlyWhenAsked()
    {
        var coordinator = CreateCoordinator();
        var changed = SavedSettings();
        changed.QuickChatsEnabled = false;
        changed.ActiveChatMode = "Team";
        new SettingsService(_paths.SettingsPath).Save(changed);

        coordinator.ReloadSettings(showToast: false);
        Assert.Empty(_host.Balloons);
        coordinator.ReloadSettings();

        Assert.False(coordinator.Settings.QuickChatsEnabled);
        Assert.Equal(new TrayMenuState(false, string.Empty, "Team"), _host.TrayStates[^1]);
        Assert.Single(_host.Balloons);
    }

    [Fact]
    public void SupportReportHoldsVersionAndSettingsButNeverTheLicenceKey_AndNullOnFailure()
    {
        var coordinator = CreateCoordinator(s => s.MenuTimeoutMs = 4321);
        coordinator.LicenseStateService.Save(new LicenseState { LicenseKey = "SECRET-KEY-4242", IsActivated = true });

        var path = coordinator.TryWriteSupportReport();

        Assert.Equal(_paths.SupportReportsDirectory, Path.GetDirectoryName(path));
        Assert.Matches(@"support-report-\d{8}-\d{6}\.txt$", path);
        var report = File.ReadAllText(path!);
        Assert.Contains("Version: " + coordinator.AppUpdateService.CurrentVersionLabel, report);
        Assert.Contains("\"MenuTimeoutMs\": 4321", report);
        Assert.Contains("License: active", report);
        Assert.DoesNotContain("SECRET-KEY-4242", report);

        Directory.Delete(_paths.SupportReportsDirectory, recursive: true);
        File.WriteAllText(_paths.SupportReportsDirectory, "a file in the way");
        Assert.Null(coordinator.TryWriteSupportReport());
        Assert.Contains("Could not write the support report.", File.ReadAllText(_paths.LogPath));
    }

    /// <summary>Records what the coordinator asks of the UI; Dispatch runs inline.</summary>
    private sealed class RecordingHost : IAppUiHost
    {
        private readonly List<(AppWindowKind Kind, object? Context)> _windows = [];

        public IReadOnlyList<(AppWindowKind Kind, object? Context)> Windows
        {
            get { lock (_windows) return _windows.ToList(); }
        }

        public List<TrayMenuState> TrayStates { get; } = [];

        public List<string> Balloons { get; } = [];

        public int ExitCount { get; private set; }

        public async Task<(AppWindowKind Kind, object? Context)> WaitForWindowAsync()
        {
            for (var i = 0; i < 200 && Windows.Count == 0; i++)
            {
                await Task.Delay(50);
            }

            return Assert.Single(Windows);
        }

        public void Dispatch(Action action) => action();

        public void ShowMessage(AppMessageRequest request)
        {
        }

        public void OpenWindow(AppWindowKind kind, object? context = null)
        {
            lock (_windows) _windows.Add((kind, context));
        }

        public void UpdateTrayMenu(TrayMenuState state) => TrayStates.Add(state);

        public void ShowBalloon(string title, string message, AppBalloonIcon icon = AppBalloonIcon.Info) => Balloons.Add(message);

        public void ExitApplication() => ExitCount++;

        public void OnKeyboardListenStarted()
        {
        }

        public void OnKeyboardListenFinished()
        {
        }

        public void OnSettingsSaved()
        {
        }
    }
}
