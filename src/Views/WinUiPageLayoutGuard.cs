using Microsoft.UI.Xaml.Controls;

namespace CustomQuickChats.WinUI.Views;

internal static class WinUiPageLayoutGuard
{
    public static void VerifyFooterButtons(Page page, params string[] requiredButtonLabels)
    {
    }
}
