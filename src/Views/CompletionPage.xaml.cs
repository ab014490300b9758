using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using WinRT.Interop;
using CustomQuickChats.Core;
using CustomQuickChats.Utilities;

namespace CustomQuickChats.WinUI.Views;

public interface IConfirmClosePage
{
    bool HasUnsavedChanges { get; }
    System.Threading.Tasks.Task<bool> ConfirmDiscardUnsavedChangesAsync();
}

internal enum SetupWizardInputMode
{
    Keyboard,
    Controller,
    Both
}
