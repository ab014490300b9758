using CustomQuickChats.Core;
using CustomQuickChats.Input;
using CustomQuickChats.Settings;

namespace CustomQuickChats.Tests;

public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("cqc-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string SettingsPath => Path.Combine(_dir, "settings.json");

    [Fact]
    public void SaveThenLoad_RoundTripsAndLeavesASnapshotPerSave()
    {
        var service = new SettingsService(SettingsPath);
        var settings = new AppSettings { MenuTimeoutMs = 900, ServiceBaseUrl = "http://127.0.0.1:1/" };
        settings.Messages["Layer"]["Down"]["Right"] = "Custom!";
        settings.ControllerSecondaryMenu = new ControllerBindingState { ButtonNumber = 8 };

        service.Save(settings);
        // Backup names carry milliseconds (yyyyMMdd-HHmmss-fff in the regex below). The pause
        // keeps the two saves from sharing a name, so two snapshots are expected.
        Thread.Sleep(5);
        service.Save(settings);
        var loaded = service.LoadOrCreate();

        Assert.Equal(900, loaded.MenuTimeoutMs);
        Assert.Equal("http://127.0.0.1:1/", loaded.ServiceBaseUrl);
        Assert.Equal(8, loaded.ControllerSecondaryMenu.ButtonNumber);
        // Written under "Layer"/"Down"/"Right" and read back in lowercase, so the loaded message
        // maps must match keys case-insensitively.
        Assert.Equal("Custom!", loaded.Messages["layer"]["down"]["right"]);
        var snapshots = Directory.GetFiles(Path.Combine(_dir, "Backups"), "settings_*.json");
        Assert.Equal(2, snapshots.Length);
        Assert.All(snapshots, path => Assert.Matches(@"settings_\d{8}-\d{6}-\d{3}\.json$", path));
    }

    [Fact]
    public void LoadOrCreate_GivesDefaults_WritingAMissingFile_LoggingACorruptOne()
    {
        var logPath = Path.Combine(_dir, "app.log");
        var service = new SettingsService(SettingsPath, new AppLogger(logPath));

        var created = service.LoadOrCreate();
        Assert.True(File.Exists(SettingsPath));
        Assert.Equal(1800, created.MenuTimeoutMs);
        Assert.Equal("T", created.PublicChatKey);
        Assert.Equal("Controller", created.SetupWizardPreferredInputMode);
        Assert.Equal("I got it!", created.Messages["Normal"]["Up"]["Up"]);

        // A corrupt file gives defaults and an [ERROR] log line, and it is left as it was rather
        // than overwritten.
        File.WriteAllText(SettingsPath, "{ not json");
        var fallback = service.LoadOrCreate();
        Assert.Equal(1800, fallback.MenuTimeoutMs);
        Assert.Contains("[ERROR]", File.ReadAllText(logPath));
        Assert.Equal("{ not json", File.ReadAllText(SettingsPath));
    }

    /// <summary>
    /// Cases: defaults only, customised current messages, and an unreadable presets file, which is
    /// handled like a missing one.
    /// </summary>
    [Theory]
    [InlineData(false, false)]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void PresetLibrary_SeedsDefaults_AndMyQuickChatsWhenCurrentDiffers(bool customMessages, bool corruptFile)
    {
        var path = Path.Combine(_dir, "quick-chat-presets.json");
        if (corruptFile)
        {
            File.WriteAllText(path, "[broken");
        }

        var current = DefaultMessages.Create();
        if (customMessages)
        {
            current["Normal"]["Up"]["Up"] = "Mine!";
        }

        var library = new QuickChatPresetService(path).LoadOrCreate(current);

        var names = library.Presets.Select(p => p.Name).ToArray();
        Assert.Equal(customMessages ? ["Default RL Chats", "My Quick Chats"] : ["Default RL Chats"], names);
        Assert.Equal("I got it!", library.Presets[0].Messages["Normal"]["Up"]["Up"]);
        if (customMessages)
        {
            Assert.Equal("Mine!", library.Presets[1].Messages["Normal"]["Up"]["Up"]);
        }

        // Reloading with default messages must neither add nor rename presets. The first preset
        // keeps its Id, so Ids are persisted rather than regenerated.
        var reloaded = new QuickChatPresetService(path).LoadOrCreate(DefaultMessages.Create());
        Assert.Equal(names, reloaded.Presets.Select(p => p.Name));
        Assert.Equal(library.Presets[0].Id, reloaded.Presets[0].Id);
    }

    [Fact]
    public void CloneAndNormalizeMessages_FillsEveryKey_AndCopiesDeeply()
    {
        var empty = QuickChatPresetService.CloneAndNormalizeMessages(null);
        // Null still yields every slot, empty: 2 modes × 4 directions × 4 directions = 32.
        Assert.Equal(32, empty.Values.SelectMany(l => l.Values).SelectMany(c => c.Values).Count(v => v == string.Empty));

        var partial = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
        {
            ["layer"] = new() { ["left"] = new() { ["down"] = "Hi", ["up"] = null! } }
        };
        var normalized = QuickChatPresetService.CloneAndNormalizeMessages(partial);
        Assert.Equal("Hi", normalized["Layer"]["Left"]["Down"]);
        Assert.Equal(string.Empty, normalized["Layer"]["Left"]["Up"]);
        Assert.Equal(string.Empty, normalized["Normal"]["Right"]["Right"]);

        // The clone is deep; changing it must leave the source untouched.
        normalized["Layer"]["Left"]["Down"] = "Changed";
        Assert.Equal("Hi", partial["layer"]["left"]["down"]);
    }

    [Fact]
    public void CreatePreset_HoldsANormalizedCopyUnderANewId()
    {
        var service = new QuickChatPresetService(Path.Combine(_dir, "p.json"));
        var messages = DefaultMessages.Create();

        var a = service.CreatePreset("A", messages);
        // A null message map gives a preset with every slot empty.
        var b = service.CreatePreset("B", null);
        messages["Normal"]["Up"]["Up"] = "Changed";

        Assert.Equal(("A", true), (a.Name, a.Enabled));
        Assert.NotEqual(a.Id, b.Id);
        Assert.Equal("I got it!", a.Messages["Normal"]["Up"]["Up"]);
        Assert.Equal(string.Empty, b.Messages["Layer"]["Down"]["Down"]);
    }

    [Fact]
    public void Editor_LoadFromApplyTo_RoundTripsAndNormalizesBlankKeys()
    {
        // Every int, string and controller binding distinct, so a value copied under the wrong name shows.
        var source = new AppSettings();
        // Each int, string and binding gets the next number from 20 upward, so no two properties
        // share a value.
        var next = 20;
        var properties = typeof(AppSettings).GetProperties()
            .Where(p => p.PropertyType == typeof(int) || p.PropertyType == typeof(string) || p.PropertyType == typeof(ControllerBindingState))
            .ToList();
        foreach (var property in properties)
        {
            property.SetValue(source, property.PropertyType == typeof(int) ? next++
                : property.PropertyType == typeof(string) ? $"Key{next++}"
                : new ControllerBindingState { ButtonNumber = next++ });
        }

        // A whitespace-only key is expected to come back as "None".
        source.TeamChatKey = "  ";
        var editor = new ControlsKeybindsSettingsEditor();
        editor.LoadFrom(source);
        var settings = new AppSettings();
        editor.ApplyTo(settings);

        string Value(AppSettings s, System.Reflection.PropertyInfo p) => System.Text.Json.JsonSerializer.Serialize(p.GetValue(s));
        var defaults = new AppSettings();
        var copied = properties.Where(p => p.Name != nameof(AppSettings.TeamChatKey) && Value(settings, p) == Value(source, p)).ToList();
        // Exactly 36 properties pass through the editor; every other one must stay at its default.
        // When the editor gains or drops a field, this count changes.
        Assert.Equal(36, copied.Count);
        Assert.All(properties.Except(copied).Where(p => p.Name != nameof(AppSettings.TeamChatKey)),
            p => Assert.Equal(Value(defaults, p), Value(settings, p)));
        Assert.Equal("None", settings.TeamChatKey);

        Assert.Equal("RB", ControlsKeybindsSettingsEditor.FormatControllerBinding(new ControllerBindingState { ButtonNumber = 9 }));
        Assert.Equal("None", ControlsKeybindsSettingsEditor.FormatDpadControllerBinding(-1, "Up"));
        editor.SecondaryMenu.ButtonNumber = 4;
        // The editor holds its own binding objects, so editing after ApplyTo does not reach the
        // applied settings.
        Assert.NotEqual(4, settings.ControllerSecondaryMenu.ButtonNumber);
    }

    [Fact]
    public void Editor_ResetBindingsForWizard_ClearsBindingsAndRestoresDefaults()
    {
        var settings = new AppSettings
        {
            ControllerChatModeToggle = new ControllerBindingState { ButtonNumber = 5 },
            ControllerChatModeToggleClickCount = 3,
            DpadUpButtonNumber = 0,
            DpadUpKeyboardKey = "W",
            SecondaryMenuHotkey = "Q",
            SecondaryMenuActivationCount = 0,
            EnableTeamChatType = false
        };
        var editor = new ControlsKeybindsSettingsEditor();
        editor.LoadFrom(settings);

        editor.ResetBindingsForWizard();

        // -1 is the unbound button number.
        Assert.Equal(-1, editor.ChatModeToggle.ButtonNumber);
        Assert.Equal(-1, editor.DpadUpButtonNumber);
        Assert.Equal(["None", "None", "None", "None"], new[] { editor.DpadUpKeyboardKey, editor.SecondaryMenuHotkey, editor.PublicChatKey, editor.PartyChatKey });
        // Click and activation counts reset to 1, including the 0 set above.
        Assert.Equal((1, 1), (editor.ControllerChatModeToggleClickCount, editor.SecondaryMenuActivationCount));
        Assert.True(editor.EnableTeamChatType);
    }

    [Theory]
    [InlineData(false, false, false, false)]
    [InlineData(false, false, true, true)]
    [InlineData(true, false, false, true)]
    public void Editor_HasAtLeastOneChatTypeEnabled(bool publicOn, bool teamOn, bool partyOn, bool expected)
    {
        var editor = new ControlsKeybindsSettingsEditor
        {
            EnablePublicChatType = publicOn,
            EnableTeamChatType = teamOn,
            EnablePartyChatType = partyOn
        };

        Assert.Equal(expected, editor.HasAtLeastOneChatTypeEnabled());
    }
}
