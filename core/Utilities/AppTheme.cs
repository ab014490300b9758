namespace CustomQuickChats.Utilities;

/// <summary>
/// The theme the UI currently shows.
/// </summary>
public static class AppTheme
{
    public static bool UseDarkTheme { get; set; } = true;
}
