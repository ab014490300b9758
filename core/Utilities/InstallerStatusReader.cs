using System.Text.Json;

namespace CustomQuickChats.Utilities;

/// <summary>
/// Reads installer-status.json, which the installer writes into the data folder.
/// </summary>
public static class InstallerStatusReader
{
    /// <summary>
    /// The recorded status; null when the file is missing or unreadable.
    /// </summary>
    public static InstallerStatus? TryReadLatest(string? path = null)
    {
        try
        {
            path ??= AppPaths.CreateDefault().InstallerStatusPath;
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstallerStatus>(
                    File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static string FormatOverlayGuidance(InstallerStatus? status) =>
        "The Custom Quick Chats Game Bar overlay widgets are not installed. " +
        "Run the Custom Quick Chats installer again and keep the Game Bar overlay option selected to add them.";
}
