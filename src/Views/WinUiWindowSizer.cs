/*
 * Sizes a window to fit the page it shows. Attach picks one of two paths, and each waits until the
 * page has loaded. The fill-viewport path keeps the configured initial size, while the compact
 * path measures the page and grows or shrinks the client height to fit it. Both paths move the
 * page into a window scroll host and apply sizes in logical pixels, clamped to the options and to
 * the monitor work area. Each then centers the window once, makes it user-resizable and shows it.
 * The compact path also registers a per-page callback, which RequestHeightRefit runs when the
 * content height changes later.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.UI.Windowing;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Fits a window to its page: the page is hosted in a window scroll host, the client size is
/// adjusted to the content (clamped to the work area) and the window stays resizable.
/// </summary>
internal static class WinUiWindowSizer
{
    /// <summary>
    /// Upper bound on the layout-and-resize passes in ClampHeightToContentExtent, so a layout that
    /// never settles cannot loop forever.
    /// </summary>
    private const int MaxAdjustPasses = 4;

    /// <summary>
    /// Keyed weakly on the page, so an entry does not keep a closed page alive. Only the compact
    /// path adds entries.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Microsoft.UI.Xaml.Controls.Page, Action> HeightRefitHandlers =
        new();

    /// <summary>
    /// Makes the window as high as the page content
    /// (for example for pages with WinUiAutoFitOptions.UseContentMeasure = true).
    /// </summary>
    public static void RequestHeightRefit(Page page)
    {
        // Does nothing for fill-viewport pages, or before the compact path's ready action has run,
        // because no handler is registered yet.
        if (HeightRefitHandlers.TryGetValue(page, out var handler))
        {
            handler();
        }
    }

    /// <summary>
    /// Entry point: FillViewport keeps the initial size, otherwise the window height fits the page content.
    /// </summary>
    public static void Attach(AppWindowBase window, Page page, WinUiAutoFitOptions options)
    {
        if (options.FillViewport)
        {
            AttachFillViewport(window, page, options);
            return;
        }

        AttachCompact(window, page, options);
    }

    /// <summary>
    /// Initial size comes from GetInitialClientWidth/Height, clamped to the min/max sizes; the window stays resizable.
    /// </summary>
    private static void AttachFillViewport(AppWindowBase window, Page page, WinUiAutoFitOptions options)
    {
        ScrollViewer? scrollHost = null;
        var fitComplete = false;

        WhenPageReady(page, () =>
        {
            void Apply(bool allowShow)
            {
                if (page.XamlRoot == null)
                {
                    return;
                }

                // With InitialClientWidth unset, the width falls back to MinWidth (420 by
                // default). The clamp then keeps any explicit value inside MinWidth..MaxWidth.
                var width = Math.Clamp(options.GetInitialClientWidth(), options.MinWidth, options.MaxWidth);
                var height = Math.Clamp(options.GetInitialClientHeight(), options.MinHeight, options.MaxHeight);
                ApplyClientSize(window, page, width, height);
                page.UpdateLayout();

                if (scrollHost == null)
                {
                    // The window content is cleared before the page is placed in the scroll host,
                    // because a XAML element can have only one parent. The null check above means
                    // the host is built only on the first Apply.
                    window.Content = null;
                    scrollHost = WinUiPageHelper.CreateWindowScrollViewer(page);
                    // Vertical scrolling stays off on this path, because the window keeps a fixed
                    // height rather than growing with the content.
                    scrollHost.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    WinUiPageHelper.ConfigureHorizontalResizeScroll(page, scrollHost, width, options.LockContentWidth);
                    window.Content = scrollHost;
                }

                if (options.LockContentWidth)
                {
                    ClearSpuriousHorizontalOverflow(window, page, scrollHost, ref width, height);
                }

                // fitComplete makes centering and the resize policy happen only once, even though
                // Apply runs twice.
                if (!fitComplete)
                {
                    window.CenterOnScreen(options.CenterOffsetX, options.CenterOffsetY);
                    ApplyUserResizePolicy(window, options.ResizeMinWidth, options.ResizeMinHeight);
                    fitComplete = true;
                }

                if (allowShow)
                {
                    window.ShowAndActivate();
                }
            }

            // The first call sizes the window and attaches the scroll host without showing it. The
            // second repeats the sizing after that layout has run, with the host in place, and
            // only this call shows the window.
            Apply(allowShow: false);
            Apply(allowShow: true);
        });
    }

    /// <summary>
    /// Main window: window height fits content page, ScrollViewer fills space.
    /// </summary>
    private static void AttachCompact(AppWindowBase window, Page page, WinUiAutoFitOptions options)
    {
        ScrollViewer? scrollHost = null;
        var fitComplete = false;

        WhenPageReady(page, () =>
        {
            void AttachScrollHost(int contentMinWidth)
            {
                if (scrollHost != null)
                {
                    return;
                }

                window.Content = null;
                scrollHost = WinUiPageHelper.CreateWindowScrollViewer(page);
                WinUiPageHelper.ConfigureHorizontalResizeScroll(
                    page, scrollHost, contentMinWidth, options.LockContentWidth);

                // Both SizeChanged handlers are hooked before fitComplete is set, so they ignore
                // the resizes made during the initial fit and react only to later ones, such as
                // the user dragging an edge.
                scrollHost.SizeChanged += (_, _) =>
                {
                    if (fitComplete)
                    {
                        RefreshAutoFitDuringResize();
                    }
                };
                page.SizeChanged += (_, _) =>
                {
                    if (fitComplete)
                    {
                        RefreshAutoFitDuringResize();
                    }
                };
                window.Content = scrollHost;
            }

            void RefreshAutoFitDuringResize()
            {
                if (scrollHost == null)
                {
                    return;
                }

                scrollHost.UpdateLayout();
                page.UpdateLayout();

                // Before the host has a viewport, the clamped initial width is used for measuring.
                var viewportWidth = scrollHost.ViewportWidth > 0
                    ? scrollHost.ViewportWidth
                    : Math.Clamp(options.GetInitialClientWidth(), options.MinWidth, options.MaxWidth);
                var naturalHeight = WinUiPageHelper.MeasureShellHeight(page, viewportWidth);
                if (naturalHeight > 0)
                {
                    // Pinning MinHeight to the measured height keeps the page at least as tall as
                    // its content when the window is made shorter. The overflow then scrolls
                    // instead of being squeezed.
                    page.MinHeight = naturalHeight;
                }
                else
                {
                    // A measurement of zero or less removes any earlier MinHeight rather than
                    // setting a useless one.
                    page.ClearValue(FrameworkElement.MinHeightProperty);
                }

                scrollHost.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                scrollHost.VerticalScrollMode = ScrollMode.Enabled;
                WinUiPageHelper.RefreshAdaptiveScrollBars(scrollHost);
            }

            void ApplyLockedWidthPassthrough(ref int width, int height)
            {
                ClearSpuriousHorizontalOverflow(window, page, scrollHost, ref width, height);
            }

            void ClampHeightToContentExtent(int width, ref int height)
            {
                if (scrollHost == null)
                {
                    return;
                }

                try
                {
                    // Each pass refreshes layout and then does exactly one of four things. It
                    // grows the window while content overflows, or shrinks it to the measured page
                    // height, or shrinks it to the scroll extent. Otherwise it stops.
                    for (var pass = 0; pass < MaxAdjustPasses; pass++)
                    {
                        scrollHost.UpdateLayout();
                        page.UpdateLayout();

                        var scrollableH = scrollHost.ScrollableHeight;
                        var extentOverflowY = Math.Max(0, scrollHost.ExtentHeight - scrollHost.ViewportHeight);
                        // Overflow counts when either ScrollableHeight or ExtentHeight minus
                        // ViewportHeight exceeds half a pixel. This absorbs rounding in fractional
                        // layout sizes.
                        if (Math.Max(scrollableH, extentOverflowY) > 0.5)
                        {
                            // Make the window taller until the scrollable height is 0 (content fully visible).
                            var need = (int)Math.Ceiling(scrollHost.ExtentHeight) + 4;
                            // Example: an ExtentHeight of 612.3 gives ceil 613 plus 4, so 617.
                            // That is then clamped to MinHeight..MaxHeight (200..1200 by default).
                            need = Math.Clamp(need, options.MinHeight, options.MaxHeight);
                            // If the needed height is not larger, for example because it was
                            // capped at MaxHeight, growing cannot clear the overflow. The loop
                            // then ends and leaves the content scrollable.
                            if (need > height)
                            {
                                height = need;
                                ApplyClientSize(window, page, width, height);
                                continue;
                            }

                            scrollHost.UpdateLayout();
                            return;
                        }

                        // Content may be shorter than viewport: shrink window to measured page height.
                        var shellHeight = WinUiPageHelper.MeasureShellHeight(page, width);
                        shellHeight = Math.Clamp(shellHeight, options.MinHeight, options.MaxHeight);
                        // The 8-pixel band prevents small jitter: at a height of 600, a measured
                        // height of 595 is kept, while 590 shrinks the window.
                        if (shellHeight > 0 && shellHeight < height - 8)
                        {
                            height = shellHeight;
                            ApplyClientSize(window, page, width, height);
                            return;
                        }

                        // With a locked content width, no measured extent, or a viewport already
                        // well past the requested height, shrinking to the extent is skipped.
                        if (options.LockContentWidth
                            || scrollHost.ExtentHeight <= 0
                            || scrollHost.ViewportHeight > height + 16)
                        {
                            break;
                        }

                        var extentHeight = (int)Math.Ceiling(scrollHost.ExtentHeight) + 4;
                        extentHeight = Math.Clamp(extentHeight, options.MinHeight, options.MaxHeight);
                        if (extentHeight >= height - 8)
                        {
                            break;
                        }

                        height = extentHeight;
                        ApplyClientSize(window, page, width, height);
                        return;
                    }
                }
                finally
                {
                    // Runs on every exit, including the early returns, so the page MinHeight and
                    // the scroll bars always match the final height.
                    RefreshAutoFitDuringResize();
                }
            }

            // Unlike ClampHeightToContentExtent, this only ever grows the height, to the scroll
            // extent plus 4 pixels.
            void ClampHeightToScrollExtent(int width, ref int height)
            {
                if (scrollHost == null)
                {
                    return;
                }

                scrollHost.UpdateLayout();
                page.UpdateLayout();

                var scrollExtent = (int)Math.Ceiling(scrollHost.ExtentHeight) + 4;
                if (scrollExtent <= 0)
                {
                    return;
                }

                scrollExtent = Math.Clamp(scrollExtent, options.MinHeight, options.MaxHeight);
                if (scrollExtent <= height)
                {
                    return;
                }

                height = scrollExtent;
                ApplyClientSize(window, page, width, height);
                scrollHost.UpdateLayout();
            }

            void ApplyMainWindowFit(int width, ref int height)
            {
                if (!options.UseContentMeasure || scrollHost == null)
                {
                    return;
                }

                scrollHost.UpdateLayout();
                page.UpdateLayout();
                // The viewport width is used only when it is positive and at most 8 pixels wider
                // than the requested width. Example: at width 420, a viewport of 403 is used,
                // while a viewport of 900 falls back to 420.
                var measureWidth = scrollHost.ViewportWidth > 0
                    && scrollHost.ViewportWidth <= width + 8
                    ? scrollHost.ViewportWidth
                    : width;
                var naturalHeight = WinUiPageHelper.MeasureShellHeight(page, measureWidth);
                naturalHeight = Math.Clamp(naturalHeight, options.MinHeight, options.MaxHeight);
                // This step only grows the window. Shrinking is left to
                // ClampHeightToContentExtent, which runs next.
                if (naturalHeight > height)
                {
                    height = naturalHeight;
                    ApplyClientSize(window, page, width, height);
                    scrollHost.UpdateLayout();
                    page.UpdateLayout();
                }

                ClampHeightToContentExtent(width, ref height);
                ClampHeightToScrollExtent(width, ref height);
                RefreshAutoFitDuringResize();
            }

            void Apply(bool allowShow)
            {
                if (page.XamlRoot == null)
                {
                    return;
                }

                var width = Math.Clamp(options.GetInitialClientWidth(), options.MinWidth, options.MaxWidth);
                // With UseContentMeasure the starting height is the page's measured height at the
                // chosen width. Otherwise it is the configured initial height.
                var height = options.UseContentMeasure
                    ? WinUiPageHelper.MeasureShellHeight(page, width)
                    : options.GetInitialClientHeight();
                height = Math.Clamp(height, options.MinHeight, options.MaxHeight);
                ApplyClientSize(window, page, width, height);
                page.UpdateLayout();

                AttachScrollHost(width);
                if (options.LockContentWidth)
                {
                    // Widening happens before the height fit, because the measured height depends
                    // on the width the content finally gets.
                    ApplyLockedWidthPassthrough(ref width, height);
                }

                ApplyMainWindowFit(width, ref height);

                if (!fitComplete)
                {
                    window.CenterOnScreen(options.CenterOffsetX, options.CenterOffsetY);
                    ApplyUserResizePolicy(window, options.ResizeMinWidth, options.ResizeMinHeight);
                    fitComplete = true;
                }

                if (allowShow)
                {
                    window.ShowAndActivate();
                }
            }

            void RefitHeightAfterLateHeightChange()
            {
                if (page.XamlRoot == null || scrollHost == null)
                {
                    return;
                }

                var currentRasterization = page.XamlRoot.RasterizationScale;
                var currentClientSize = window.GetClientSize();
                // The current client size is divided by RasterizationScale, which turns it into
                // the logical units that ApplyClientSize takes. Without a client size, the clamped
                // initial width is used.
                var width = !currentClientSize.HasValue
                    ? Math.Clamp(options.GetInitialClientWidth(), options.MinWidth, options.MaxWidth)
                    : (int)Math.Round(currentClientSize.Value.Width / currentRasterization);
                width = Math.Clamp(width, options.MinWidth, options.MaxWidth);
                if (!options.LockContentWidth && scrollHost.ViewportWidth > 0)
                {
                    // Fixing the page width to the viewport makes the next measurement use the
                    // width the content really has.
                    page.Width = scrollHost.ViewportWidth;
                }

                if (!options.UseContentMeasure)
                {
                    var fixedHeight = Math.Clamp(options.GetInitialClientHeight(), options.MinHeight, options.MaxHeight);
                    ApplyClientSize(window, page, width, fixedHeight);
                    return;
                }

                var height = Math.Clamp(WinUiPageHelper.MeasureShellHeight(page, width), options.MinHeight, options.MaxHeight);
                ApplyClientSize(window, page, width, height);
                page.UpdateLayout();
                scrollHost.UpdateLayout();

                ClampHeightToContentExtent(width, ref height);
                ClampHeightToScrollExtent(width, ref height);
                var remeasuredHeight = WinUiPageHelper.MeasureShellHeight(page, width);
                remeasuredHeight = Math.Clamp(remeasuredHeight, options.MinHeight, options.MaxHeight);
                // The remeasured height wins if it is larger. It also wins if it is more than 2
                // pixels smaller. Example: at 640, a remeasure of 636 shrinks the window, while
                // 639 keeps it at 640.
                if (remeasuredHeight > height)
                {
                    height = remeasuredHeight;
                }
                else if (remeasuredHeight > 0 && remeasuredHeight < height - 2)
                {
                    height = remeasuredHeight;
                }

                ApplyClientSize(window, page, width, height);
                page.UpdateLayout();
                scrollHost.UpdateLayout();
                RefreshAutoFitDuringResize();
            }

            Apply(allowShow: false);
            Apply(allowShow: true);

            // Remove comes before Add because ConditionalWeakTable.Add throws when the key is
            // already present. This happens if the ready action runs again for the same page.
            HeightRefitHandlers.Remove(page);
            HeightRefitHandlers.Add(page, RefitHeightAfterLateHeightChange);

            // Queued at low priority, so it runs after the pending higher-priority work. It then
            // corrects the height once more, starting from the window's current client height.
            page.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                if (page.XamlRoot == null || scrollHost == null || !options.UseContentMeasure)
                {
                    return;
                }

                var width = Math.Clamp(options.GetInitialClientWidth(), options.MinWidth, options.MaxWidth);
                var currentRasterization = page.XamlRoot.RasterizationScale;
                var currentClientSize = window.GetClientSize();
                var height = !currentClientSize.HasValue
                    ? WinUiPageHelper.MeasureShellHeight(page, width)
                    : (int)Math.Round(currentClientSize.Value.Height / currentRasterization);
                height = Math.Clamp(height, options.MinHeight, options.MaxHeight);

                ClampHeightToContentExtent(width, ref height);
            });
        });
    }

    /// <summary>
    /// Runs the action once, as soon as the page is loaded.
    /// </summary>
    private static void WhenPageReady(Page page, Action action)
    {
        // Loaded can fire more than once, for example when the page re-enters the visual tree. The
        // flag keeps the action to a single run, and later Loaded events do nothing.
        var invoked = false;
        void Invoke()
        {
            if (invoked)
            {
                return;
            }

            invoked = true;
            action();
        }

        if (page.IsLoaded)
        {
            Invoke();
        }
        else
        {
            page.Loaded += (_, _) => Invoke();
        }
    }

    /// <summary>
    /// LockContentWidth: widens the window (and the page MinWidth) until the scroll host
    /// no longer overflows horizontally.
    /// </summary>
    private static void ClearSpuriousHorizontalOverflow(
        AppWindowBase window, Page page, ScrollViewer scrollHost, ref int width, int height)
    {
        if (scrollHost == null)
        {
            return;
        }

        // At most three passes. Each one adds the current horizontal overflow to the width.
        // Example: at width 420 with a ScrollableWidth of 37.2, the width becomes 458, and page
        // MinWidth is raised to match.
        for (var pass = 0; pass < 3; pass++)
        {
            scrollHost.UpdateLayout();
            page.UpdateLayout();
            if (scrollHost.ScrollableWidth <= 0.5)
            {
                break;
            }

            width += (int)Math.Ceiling(scrollHost.ScrollableWidth);
            // Raising MinWidth stops the page from narrowing again and bringing the overflow back.
            page.MinWidth = width;
            ApplyClientSize(window, page, width, height);
        }
    }

    private static void ApplyClientSize(AppWindowBase window, Page page, int width, int height)
    {
        // Every resize on this path goes through the work-area clamp first, so no requested size
        // can exceed the monitor.
        ClampToWorkArea(window, page, ref width, ref height);
        window.ResizeClient(width, height);
    }

    /// <summary>
    /// Keeps the window resizable by the user (drag edges / maximize).
    /// </summary>
    internal static void ApplyUserResizePolicy(Window window, int minWidth = 320, int minHeight = 200)
    {
        var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(window));
        if (AppWindow.GetFromWindowId(windowId)?.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            // The minimums are given in logical pixels and scaled to physical pixels for the
            // presenter. Example: 320 at scale 1.25 becomes 400. Without a XamlRoot the scale is
            // taken as 1.
            var scale = (window.Content as FrameworkElement)?.XamlRoot?.RasterizationScale ?? 1.0;
            presenter.PreferredMinimumWidth = (int)Math.Round(minWidth * scale);
            presenter.PreferredMinimumHeight = (int)Math.Round(minHeight * scale);
        }
    }

    private static void ClampToWorkArea(AppWindowBase window, Page page, ref int width, ref int height)
    {
        var windowId = Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(window));
        // If the window has no display area, the primary display is used. If even that yields
        // none, the size passes through unchanged.
        var area = DisplayArea.GetFromWindowId(windowId, DisplayAreaFallback.Primary);
        if (area == null)
        {
            return;
        }

        var rasterization = page.XamlRoot?.RasterizationScale ?? 1.0;
        if (rasterization <= 0)
        {
            rasterization = 1.0;
        }

        var margin = 20;
        // WorkArea is in physical pixels. Subtracting a 20-pixel margin on each side and dividing
        // by the scale gives logical pixels. Example: a 1920 by 1040 work area at scale 1.5 gives
        // 1253 by 666.
        var maxLogical = (int)Math.Floor((area.WorkArea.Width - margin * 2) / rasterization);
        var maxLogicalH = (int)Math.Floor((area.WorkArea.Height - margin * 2) / rasterization);
        // The floors of 200 wide and 160 high keep a usable window even when the work area is
        // tiny.
        width = Math.Min(width, Math.Max(200, maxLogical));
        height = Math.Min(height, Math.Max(160, maxLogicalH));
    }
}
