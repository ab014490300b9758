/*
 * Reads and writes the app's settings as indented JSON. Save is the only writer, and LoadOrCreate
 * calls it only when the file is missing. A successfully loaded message map passes through the
 * preset service's normalizer, so it holds every layer, category and direction.
 */
using System.Text.Json;
using CustomQuickChats.Core;

namespace CustomQuickChats.Settings;

/// <summary>
/// Loads and saves settings.json; every save also leaves a timestamped copy in Backups/.
/// </summary>
public sealed class SettingsService
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly AppLogger? _logger;

    public SettingsService(string settingsPath, AppLogger? logger = null)
    {
        SettingsPath = settingsPath;
        _logger = logger;
    }

    public string SettingsPath { get; }

    public string BackupsDirectory => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!, "Backups");

    /// <summary>
    /// Reads settings.json. A missing file gives the defaults, written out; an unreadable one gives the defaults, logged.
    /// </summary>
    public AppSettings LoadOrCreate()
    {
        if (!File.Exists(SettingsPath))
        {
            var defaults = new AppSettings();
            Save(defaults);
            return defaults;
        }

        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions)
                ?? throw new JsonException("settings.json is empty.");
            settings.Messages = QuickChatPresetService.CloneAndNormalizeMessages(settings.Messages);
            return settings;
        }
        catch (Exception ex)
        {
            _logger?.Error("Could not read settings; using defaults: " + SettingsPath, ex);
            // Unlike the missing-file case, nothing is saved here, so the unreadable file stays on
            // disk until the next Save.
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        // Backups sits inside the settings folder, so creating it also creates the folder that
        // settings.json is written to next.
        Directory.CreateDirectory(BackupsDirectory);
        File.WriteAllText(SettingsPath, json);
        File.WriteAllText(
            Path.Combine(BackupsDirectory, $"settings_{DateTime.Now:yyyyMMdd-HHmmss-fff}.json"),
            json);
    }
}
