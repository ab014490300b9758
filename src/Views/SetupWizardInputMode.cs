/*
 * Three input choices, with Both as its own value rather than combined flags.
 */
namespace CustomQuickChats.WinUI.Views;

internal enum SetupWizardInputMode
{
    Keyboard,
    Controller,
    Both
}
