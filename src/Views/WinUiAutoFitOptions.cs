namespace CustomQuickChats.WinUI.Views;

public sealed class WinUiAutoFitOptions
{
    public int MinWidth { get; init; } = 420;

    public int MinHeight { get; init; } = 200;

    public int MaxWidth { get; init; } = 1600;

    public int MaxHeight { get; init; } = 1200;

    public int? InitialClientWidth { get; init; }

    public int? InitialClientHeight { get; init; }

    /// <summary>
    /// The window keeps its initial client size (clamped to the min/max sizes) instead of fitting the content height.
    /// </summary>
    public bool FillViewport { get; init; }

    /// <summary>
    /// The window height is measured from the page content.
    /// </summary>
    public bool UseContentMeasure { get; init; } = true;

    public int ResizeMinWidth { get; init; } = 320;

    public int ResizeMinHeight { get; init; } = 200;

    /// <summary>
    /// The window is widened until the page content fits without horizontal overflow.
    /// </summary>
    public bool LockContentWidth { get; init; }

    public bool SuppressOuterScrollWhenFits { get; init; }

    /// <summary>
    /// Horizontal position offset (px) applied after centering the window on screen.
    /// Positive value shifts window right, negative shifts left.
    /// </summary>
    public int CenterOffsetX { get; init; }

    /// <summary>
    /// Vertical position offset (px) applied after centering the window on screen.
    /// Positive value shifts window down, negative shifts up.
    /// </summary>
    public int CenterOffsetY { get; init; }

    public int GetInitialClientWidth() => InitialClientWidth ?? MinWidth;

    public int GetInitialClientHeight() => InitialClientHeight ?? MinHeight;
}
