namespace CustomQuickChats.Licensing;

/// <summary>
/// What license.json holds: written only after the license service's success answer.
/// </summary>
public sealed class LicenseState
{
    public string? LicenseKey { get; set; }

    public bool IsActivated { get; set; }

    public DateTime? ActivatedUtc { get; set; }

    public DateTime? TrialExpiresUtc { get; set; }
}
