using System.Text.Json;

namespace CustomQuickChats.Licensing;

/// <summary>
/// Reads and writes license.json and answers the licence and trial rules.
/// </summary>
public sealed class LicenseStateService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public LicenseStateService(string licensePath)
    {
        LicensePath = licensePath;
    }

    public string LicensePath { get; }

    /// <summary>The saved state; an empty one when the file is missing or unreadable.</summary>
    public LicenseState Load()
    {
        try
        {
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(LicensePath), JsonOptions) ?? new LicenseState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new LicenseState();
        }
    }

    public void Save(LicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(LicensePath))!);
        File.WriteAllText(LicensePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    public static bool IsActiveLicense(LicenseState state) =>
        state.IsActivated && !string.IsNullOrWhiteSpace(state.LicenseKey);

    public static bool IsActiveTrial(LicenseState state) =>
        !IsActiveLicense(state) && state.TrialExpiresUtc > DateTime.UtcNow;

    public static bool HasTrialExpired(LicenseState state) =>
        !IsActiveLicense(state) && state.TrialExpiresUtc <= DateTime.UtcNow;

    /// <summary>Whole days left in the trial, rounded up; 0 when none.</summary>
    public static int GetTrialDaysRemaining(LicenseState state) =>
        state.TrialExpiresUtc is { } expires
            ? Math.Max(0, (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays))
            : 0;
}
