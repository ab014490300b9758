using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;

namespace CustomQuickChats.WinUI.Services;

/// <summary>
/// Hidden helper window that hosts dialogs when no other window provides a root (not user-facing).
/// </summary>
public sealed class AppKeeperWindow : Window
{
    public AppKeeperWindow()
    {
        Title = "Custom Quick Chats";

        Content = new Grid();

        var appWindow = GetAppWindow();
        if (appWindow == null)
        {
            return;
        }

        appWindow.IsShownInSwitchers = false;
        appWindow.Resize(new global::Windows.Graphics.SizeInt32(1, 1));
        appWindow.Move(new global::Windows.Graphics.PointInt32(-32000, -32000));

        var titleBar = appWindow.TitleBar;
        if (titleBar != null)
        {
            titleBar.ExtendsContentIntoTitleBar = true;
            titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            titleBar.BackgroundColor = Microsoft.UI.Colors.Transparent;
            titleBar.InactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        }
    }

    /// <summary>
    /// Activates the window; it stays off-screen and out of the task switcher.
    /// </summary>
    public void ShowHidden()
    {
        Activate();
    }

    public XamlRoot? DialogRoot => ((FrameworkElement)Content).XamlRoot;

    private AppWindow? GetAppWindow()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
        return AppWindow.GetFromWindowId(windowId);
    }
}
