namespace CustomQuickChats.Updates;

/// <summary>
/// The outcome of one update check.
/// </summary>
public sealed class AppUpdateCheckResult
{
    public bool IsReachable { get; init; }

    /// <summary>A readable reason when the check failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>The newest release on the resolved channel.</summary>
    public AppReleaseInfo? Release { get; init; }

    public AppReleaseInfo? StableRelease { get; init; }

    /// <summary>True when <see cref="Release"/> is newer than the running version.</summary>
    public bool IsUpdateAvailable { get; init; }
}
