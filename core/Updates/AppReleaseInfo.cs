namespace CustomQuickChats.Updates;

/// <summary>
/// One release as the update manifest describes it.
/// </summary>
public sealed class AppReleaseInfo
{
    public string Version { get; set; } = string.Empty;

    public string? DisplayVersion { get; set; }

    /// <summary>"stable" or "beta".</summary>
    public string Channel { get; set; } = "stable";

    public string ReleaseNotes { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>Hex SHA-256 of the installer file.</summary>
    public string InstallerSha256 { get; set; } = string.Empty;
}
