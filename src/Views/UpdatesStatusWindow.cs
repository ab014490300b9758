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
        var isPreview = checkResult is not null && checkResult.IsReachable;
        var isBetaChannel = isPreview &&
            (request?.PreviewTreatAsBetaChannel ?? string.Equals(
                coordinator.AppUpdateService.ResolveUpdateChannel(),
                "beta",
                System.StringComparison.OrdinalIgnoreCase));
        var initialClientWidth = isPreview
            ? isBetaChannel
                ? 500
                : 400
            : 540;
        var minWidth = isPreview
            ? isBetaChannel
                ? 440
                : 360
            : 420;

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
