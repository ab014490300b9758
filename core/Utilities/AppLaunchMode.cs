namespace CustomQuickChats.Utilities;

/// <summary>
/// Tells a build-output run apart from the installed copy.
/// </summary>
public static class AppLaunchMode
{
    /// <summary>
    /// True when the app runs from a build output (a "bin" folder in its base directory).
    /// </summary>
    public static bool IsDevInstance { get; } = AppContext.BaseDirectory
        .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
        .Contains("bin", StringComparer.OrdinalIgnoreCase);
}
