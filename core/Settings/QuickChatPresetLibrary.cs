namespace CustomQuickChats.Settings;

/// <summary>
/// The contents of quick-chat-presets.json.
/// </summary>
public sealed class QuickChatPresetLibrary
{
    public List<QuickChatPreset> Presets { get; set; } = [];
}
