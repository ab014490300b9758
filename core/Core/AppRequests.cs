using CustomQuickChats.Updates;

namespace CustomQuickChats.Core;

public sealed class GettingStartedRequest
{
    /// <summary>
    /// Opened by the app on first run; the wizard marks first-run help shown when it completes.
    /// </summary>
    public bool FirstRunMode { get; init; }

    /// <summary>
    /// Shows the wizard without persisting any change.
    /// </summary>
    public bool PreviewMode { get; init; }

    public bool PreviewUnlicensedLicenseStep { get; init; }
}

public sealed class UpdatePromptRequest
{
    public required AppUpdateCheckResult CheckResult { get; init; }

    public int PreviewCenterOffsetX { get; init; }

    public int PreviewCenterOffsetY { get; init; }
}

public sealed class UpdatesStatusRequest
{
    public AppUpdateCheckResult? CheckResult { get; init; }

    public bool? PreviewTreatAsBetaChannel { get; init; }

    public string? PreviewCurrentVersion { get; init; }

    public int? PreviewCenterOffsetX { get; init; }

    public int? PreviewCenterOffsetY { get; init; }
}

public sealed class ControlsKeybindsOpenRequest
{
    public int? InitialMainTabIndex { get; init; }
}

public sealed class LicenseActivationRequest
{
}
