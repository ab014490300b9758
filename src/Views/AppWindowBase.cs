using CustomQuickChats.Utilities;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Graphics;
using WinRT.Interop;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Base of the app's windows: hosts one page, fits the window to it (WinUiWindowSizer) and shows it once fitted.
/// </summary>
public abstract class AppWindowBase : Window
{
    private bool _closeConfirmed;
    private bool _isConfirmingClose;

    protected AppWindowBase(string title)
    {
        Title = title;
    }

    /// <summary>
    /// Hosts the page and activates the window off-screen so the page loads; the sizer then fits, centres and shows it.
    /// </summary>
    protected void SetContentAndAutoFit(Page page, WinUiAutoFitOptions options)
    {
        Content = page;
        WinUiWindowSizer.Attach(this, page, options);
        AppWindow.Move(new PointInt32(-32000, -32000));
        Activate();
    }

    /// <summary>
    /// Cancels a close from the title bar or Alt+F4 while the page has unsaved changes the user did not discard.
    /// </summary>
    protected void AttachUnsavedChangesGuard(IConfirmClosePage page)
    {
        AppWindow.Closing += async (_, args) =>
        {
            if (_closeConfirmed || !page.HasUnsavedChanges)
            {
                return;
            }

            args.Cancel = true;
            if (_isConfirmingClose)
            {
                return;
            }

            _isConfirmingClose = true;
            try
            {
                if (await page.ConfirmDiscardUnsavedChangesAsync())
                {
                    CloseWithoutConfirmation();
                }
            }
            finally
            {
                _isConfirmingClose = false;
            }
        };
    }

    /// <summary>
    /// Closes the window without asking about unsaved changes (the page has already asked).
    /// </summary>
    public void CloseWithoutConfirmation()
    {
        _closeConfirmed = true;
        Close();
    }

    public void ApplyTitleBarTheme(bool useDarkTheme)
    {
        AppWindow.TitleBar.PreferredTheme = useDarkTheme ? TitleBarTheme.Dark : TitleBarTheme.Light;
    }

    /// <summary>
    /// Shows the window (restored if minimized) in front of other windows.
    /// </summary>
    public void ShowAndActivate()
    {
        AppWindow.Show();
        Activate();
        WindowForegroundHelper.BringToForeground(WindowNative.GetWindowHandle(this));
    }

    /// <summary>
    /// Centres the window in the primary work area, then shifts it by the offsets (physical pixels).
    /// </summary>
    public void CenterOnScreen(int offsetX = 0, int offsetY = 0)
    {
        var workArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var size = AppWindow.Size;
        var x = workArea.X + (workArea.Width - size.Width) / 2 + offsetX;
        var y = workArea.Y + (workArea.Height - size.Height) / 2 + offsetY;
        AppWindow.Move(new PointInt32(
            Math.Max(workArea.X, x),
            Math.Max(workArea.Y, y)));
    }

    /// <summary>
    /// Sets the client area size in logical pixels (scaled by the content's rasterization scale).
    /// </summary>
    public void ResizeClient(int width, int height)
    {
        var scale = (Content as FrameworkElement)?.XamlRoot?.RasterizationScale ?? 1.0;
        AppWindow.ResizeClient(new SizeInt32(
            (int)Math.Round(width * scale),
            (int)Math.Round(height * scale)));
    }

    /// <summary>
    /// The client area size in physical pixels, or null when the window has no AppWindow.
    /// </summary>
    public SizeInt32? GetClientSize() => AppWindow?.ClientSize;
}
