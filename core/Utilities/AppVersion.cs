/*
 * Compares version strings by removing a leading v and any + build suffix, then splitting each
 * into a dotted numeric core and an optional pre-release after the first dash. The core decides
 * first and pre-release parts break ties. The display helpers reuse the same v-stripping, so every
 * label prints as v followed by the bare version.
 */
namespace CustomQuickChats.Utilities;

/// <summary>
/// Version comparison and the version lines the update pages show.
/// </summary>
public static class AppVersion
{
    /// <summary>
    /// True when <paramref name="a"/> is older than <paramref name="b"/>: numeric parts compared as numbers,
    /// a pre-release (1.4.0-beta.2) older than its release, pre-release numbers compared as numbers, a leading v allowed.
    /// </summary>
    public static bool IsVersionOlderThan(string? a, string? b)
    {
        // A blank value on either side means "not older", so a blank version never produces an
        // update.
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
        {
            return false;
        }

        var (coreA, preA) = Split(a);
        var (coreB, preB) = Split(b);
        // Missing core parts count as 0, so 1.4 equals 1.4.0. 1.10.0 is newer than 1.9.0 because
        // 10 > 9 as numbers.
        var result = CompareParts(coreA.Split('.'), coreB.Split('.'), numericOnly: true);
        if (result != 0)
        {
            return result < 0;
        }

        if (preA is null || preB is null)
        {
            // Here exactly one side has a pre-release, and that side is older: 1.4.0-beta.2 is
            // older than 1.4.0. When both lack one, they are equal, giving false.
            return preA is not null && preB is null;
        }

        // For example, beta.2 against beta.10: "beta" ties as text, then 2 < 10 as numbers, so the
        // result is true.
        return CompareParts(preA.Split('.'), preB.Split('.'), numericOnly: false) < 0;
    }

    /// <summary>
    /// The version without a leading v, for "v{label}" texts.
    /// </summary>
    public static string FormatStableDisplay(string? version) => Strip(version ?? string.Empty);

    public static string BuildUpdatesStatusVersionLines(bool treatAsBeta, string? current, string? latest, string? stable) =>
        Lines(("Current version", current), ("Latest version", latest), ("Latest stable version", treatAsBeta ? stable : null));

    public static string BuildUpdateAvailableVersionLines(bool isBeta, string? current, string? newer, string? stable) =>
        Lines(("Current version", current), ("New version", newer), ("Latest stable version", isBeta ? stable : null));

    private static string Lines(params (string Label, string? Version)[] lines) =>
        string.Join("\n", lines
            .Where(line => !string.IsNullOrWhiteSpace(line.Version))
            .Select(line => $"{line.Label}: v{Strip(line.Version!)}"));

    private static string Strip(string version)
    {
        var trimmed = version.Trim();
        return trimmed.StartsWith('v') || trimmed.StartsWith('V') ? trimmed[1..] : trimmed;
    }

    private static (string Core, string? PreRelease) Split(string version)
    {
        // For v1.4.0-beta.2+7 the text becomes 1.4.0-beta.2, giving core 1.4.0 and pre-release
        // beta.2. Any later dashes stay in the pre-release.
        var text = Strip(version).Split('+')[0];
        var dash = text.IndexOf('-');
        return dash < 0 ? (text, null) : (text[..dash], text[(dash + 1)..]);
    }

    private static int CompareParts(string[] a, string[] b, bool numericOnly)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // In pre-release parts, once the shorter list runs out the longer one is newer, so
            // beta is older than beta.1.
            if (!numericOnly && (i >= a.Length || i >= b.Length))
            {
                return a.Length.CompareTo(b.Length);
            }

            var partA = i < a.Length ? a[i] : "0";
            var partB = i < b.Length ? b[i] : "0";
            var isNumberA = long.TryParse(partA, out var numberA);
            var isNumberB = long.TryParse(partB, out var numberB);
            // && binds tighter than ||, so numericOnly forces a number comparison. Otherwise a
            // mixed pair such as 2 against rc is compared as text, ignoring case.
            var result = isNumberA && isNumberB || numericOnly
                ? numberA.CompareTo(numberB)
                : string.Compare(partA, partB, StringComparison.OrdinalIgnoreCase);
            if (result != 0)
            {
                return result;
            }
        }

        return 0;
    }
}
