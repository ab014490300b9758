/*
 * Builds the window that reports an update check result, hosting an UpdatesStatusPage whose
 * RequestClose event closes the window, and sizes it by whether the check was reachable and
 * whether the update channel is beta.
 */
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Views;

public sealed class UpdatesStatusWindow : AppWindowBase
{
    public UpdatesStatusWindow(AppCoordinator coordinator, UpdatesStatusRequest request)
        : base("Custom Quick Chats - Updates")
    {
        var page = new UpdatesStatusPage(coordinator, request);
        page.RequestClose += (_, _) => Close();

        var checkResult = request?.CheckResult;
        // A null request or a missing check result counts as not reachable, which selects the
        // widest layout.
        var isUpToDate = checkResult is not null && checkResult.IsReachable;
        // A preview override wins; otherwise the resolved channel is compared case-insensitively
        // with "beta", and only when the check was reachable.
        var isBetaChannel = isUpToDate &&
            (request?.PreviewTreatAsBetaChannel ?? string.Equals(
                coordinator.AppUpdateService.ResolveUpdateChannel(),
                "beta",
                System.StringComparison.OrdinalIgnoreCase));
        // For example, reachable on beta gives width 500 and minimum 440, while unreachable gives
        // 540 and 420.
        var initialClientWidth = isUpToDate
            ? isBetaChannel
                ? 500
                : 400
            : 540;
        var minWidth = isUpToDate
            ? isBetaChannel
                ? 440
                : 360
            : 420;

        // Missing preview offsets default to zero, so the window centers without shift.
        SetContentAndAutoFit(page, new WinUiAutoFitOptions
        {
            InitialClientWidth = initialClientWidth,
            MinWidth = minWidth,
            MaxWidth = 1600,
            MaxHeight = 420,
            ResizeMinWidth = 320,
            ResizeMinHeight = 200,
            CenterOffsetX = request?.PreviewCenterOffsetX ?? 0,
            CenterOffsetY = request?.PreviewCenterOffsetY ?? 0
        });
    }
}
