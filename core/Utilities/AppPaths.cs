/*
 * Derives every file and folder location from one root directory given at construction. Each
 * property recombines its path when read and creates nothing on disk. CreateDefault places the
 * root in the current user's ApplicationData special folder.
 */
namespace CustomQuickChats.Utilities;

/// <summary>
/// The files and folders the app keeps in its data folder.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string appDataDirectory)
    {
        AppDataDirectory = appDataDirectory;
    }

    public string AppDataDirectory { get; }

    public string SettingsPath => Path.Combine(AppDataDirectory, "settings.json");

    /// <summary>
    /// This is the same folder that SettingsService.BackupsDirectory gives for this root's
    /// SettingsPath, since both sit beside settings.json.
    /// </summary>
    public string BackupsDirectory => Path.Combine(AppDataDirectory, "Backups");

    public string PresetsPath => Path.Combine(AppDataDirectory, "quick-chat-presets.json");

    public string SupportReportsDirectory => Path.Combine(AppDataDirectory, "SupportReports");

    public string LogPath => Path.Combine(AppDataDirectory, "Custom Quick Chats.log");

    public string LicensePath => Path.Combine(AppDataDirectory, "license.json");

    public string InstallerStatusPath => Path.Combine(AppDataDirectory, "installer-status.json");

    /// <summary>
    /// ApplicationData/Custom Quick Chats.
    /// </summary>
    public static AppPaths CreateDefault() =>
        new(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Custom Quick Chats"));
}
