namespace CustomQuickChats.Licensing;

/// <summary>
/// The license service's answer: Ok on success, and its message to show.
/// </summary>
public sealed record LicenseApiResult(bool Ok, string Message);
