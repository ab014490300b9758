/*
 * Keeps the preset library in one JSON file and turns any message map, whether read from disk or
 * passed in, into a complete case-insensitive copy. LoadOrCreate normalizes each preset it reads.
 * When the file is missing, unreadable or holds no presets, it builds a new library and writes it
 * through Save before returning it. CreatePreset sends its messages through the same
 * CloneAndNormalizeMessages, so presets from either path carry every layer, category and direction
 * key with no null text.
 */
using System.Text.Json;
using CustomQuickChats.Core;

namespace CustomQuickChats.Settings;

/// <summary>
/// Loads and saves the preset library in quick-chat-presets.json.
/// </summary>
public sealed class QuickChatPresetService
{
    public const string DefaultPresetName = "Default RL Chats";
    public const string MyPresetName = "My Quick Chats";

    private readonly string _presetPath;
    private readonly AppLogger? _logger;

    public QuickChatPresetService(string presetPath, AppLogger? logger = null)
    {
        _presetPath = presetPath;
        _logger = logger;
    }

    /// <summary>
    /// Reads the library. A missing or unreadable file is replaced by "Default RL Chats",
    /// plus "My Quick Chats" holding <paramref name="currentMessages"/> when they differ from the defaults.
    /// </summary>
    public QuickChatPresetLibrary LoadOrCreate(
        Dictionary<string, Dictionary<string, Dictionary<string, string>>>? currentMessages)
    {
        if (File.Exists(_presetPath))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<QuickChatPresetLibrary>(File.ReadAllText(_presetPath));
                // An empty or null Presets list is treated like an unreadable file: control falls
                // through to the rebuild below, which overwrites the file.
                if (loaded?.Presets is { Count: > 0 } presets)
                {
                    foreach (var preset in presets)
                    {
                        // A blank or missing Id gets a fresh Guid in "N" form (32 hex digits), so
                        // every loaded preset ends up with a non-blank Id.
                        preset.Id = string.IsNullOrWhiteSpace(preset.Id) ? Guid.NewGuid().ToString("N") : preset.Id;
                        preset.Name ??= string.Empty;
                        preset.Messages = CloneAndNormalizeMessages(preset.Messages);
                    }

                    return loaded;
                }
            }
            catch (Exception ex)
            {
                // A failure in reading or in JSON parsing is logged, and the rebuild below then
                // replaces the file's content.
                _logger?.Error("Could not read quick chat presets; recreating: " + _presetPath, ex);
            }
        }

        var library = new QuickChatPresetLibrary();
        library.Presets.Add(CreatePreset(DefaultPresetName, DefaultMessages.Create()));
        // Because the input is normalized first, a null currentMessages becomes all-empty text,
        // which differs from the defaults, so a second preset of empty strings is added.
        var current = CloneAndNormalizeMessages(currentMessages);
        // Only ordinal, case-sensitive differences count: "Thanks!" against "thanks!" is enough to
        // keep the second preset.
        if (!AreEqual(current, DefaultMessages.Create()))
        {
            library.Presets.Add(CreatePreset(MyPresetName, current));
        }

        Save(library);
        return library;
    }

    public void Save(QuickChatPresetLibrary library)
    {
        var directory = Path.GetDirectoryName(_presetPath);
        // GetDirectoryName gives null or empty for a bare file name or a root. Creating the folder
        // is skipped in that case, and the path is written as given.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_presetPath, JsonSerializer.Serialize(library, SettingsService.JsonOptions));
    }

    public QuickChatPreset CreatePreset(
        string name,
        Dictionary<string, Dictionary<string, Dictionary<string, string>>>? messages) => new()
    {
        Name = name,
        Messages = CloneAndNormalizeMessages(messages)
    };

    /// <summary>
    /// A deep, case-insensitive copy holding every layer, category and direction; missing or null messages become "".
    /// </summary>
    public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> CloneAndNormalizeMessages(
        Dictionary<string, Dictionary<string, Dictionary<string, string>>>? messages)
    {
        // The output's shape comes from the key arrays, not from the input. Extra keys are dropped
        // and missing ones filled with "". For example, input holding only ["normal"]["up"]["up"]
        // = "Hi" gives both layers at 4x4 each, with "Hi" at Normal/Up/Up and "" everywhere else.
        var result = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        foreach (var layerKey in DefaultMessages.LayerKeys)
        {
            var sourceLayer = Find(messages, layerKey);
            var layer = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var categoryKey in DefaultMessages.DirectionKeys)
            {
                var sourceCategory = Find(sourceLayer, categoryKey);
                var category = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var directionKey in DefaultMessages.DirectionKeys)
                {
                    category[directionKey] = Find(sourceCategory, directionKey) ?? string.Empty;
                }

                layer[categoryKey] = category;
            }

            result[layerKey] = layer;
        }

        return result;
    }

    // Case-insensitive lookup that also works on maps built with the default comparer (e.g. from JSON).
    private static T? Find<T>(Dictionary<string, T>? map, string key) where T : class =>
        map?.FirstOrDefault(pair => string.Equals(pair.Key, key, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Iterates a's keys and looks each one up in b with the indexer, so b must hold every key that
    /// a has. Here both sides come from CloneAndNormalizeMessages or Create, which share one key
    /// set.
    /// </summary>
    private static bool AreEqual(
        Dictionary<string, Dictionary<string, Dictionary<string, string>>> a,
        Dictionary<string, Dictionary<string, Dictionary<string, string>>> b) =>
        a.All(layer => layer.Value.All(category => category.Value.All(direction =>
            string.Equals(direction.Value, b[layer.Key][category.Key][direction.Key], StringComparison.Ordinal))));
}
