namespace CustomQuickChats.Settings;

/// <summary>
/// A named set of quick-chat messages.
/// </summary>
public sealed class QuickChatPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// ISO 8601 round-trip time.
    /// </summary>
    public string CreatedUtc { get; set; } = DateTimeOffset.UtcNow.ToString("O");

    public string UpdatedUtc { get; set; } = DateTimeOffset.UtcNow.ToString("O");

    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> Messages { get; set; } = DefaultMessages.Create();
}
