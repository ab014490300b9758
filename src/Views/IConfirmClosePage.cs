namespace CustomQuickChats.WinUI.Views;

public interface IConfirmClosePage
{
    bool HasUnsavedChanges { get; }
    System.Threading.Tasks.Task<bool> ConfirmDiscardUnsavedChangesAsync();
}
