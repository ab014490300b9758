namespace CustomQuickChats.Utilities;

/// <summary>
/// What the installer recorded in installer-status.json.
/// </summary>
public sealed class InstallerStatus
{
    public string? Version { get; set; }

    public bool IsOverlayInstalled { get; set; }
}
