/*
 * Shows the app's tray icon and a context menu. Each menu item, and each finished run of left
 * clicks, is turned into a TrayCommand and passed to the callback given to the constructor; this
 * class runs none of the commands itself. Initialize has to run first. Until it does, and again
 * after Dispose, the icon and menu fields are null, so ApplyMenuState and ShowBalloon do nothing.
 * Left presses raise a counter and restart a timer set to the double-click interval. When the
 * timer fires, the count is mapped to a command.
 */
using System.Drawing;
using System.Windows.Forms;
using CustomQuickChats.Core;

namespace CustomQuickChats.WinUI.Services;

/// <summary>
/// The Windows Forms tray icon and its menu. Created on the WinUI UI thread, whose message loop also serves it.
/// Left clicks on the icon are counted within the double-click time: 2 Edit Quick Chats, 3 Controls / Keybinds,
/// 4 Options, 5 Updates.
/// </summary>
public sealed class WinFormsTrayHost : IDisposable
{
    private const string AppName = "Custom Quick Chats";

    /// <summary>
    /// Receives every tray action: menu clicks go through AddItem's handlers, and completed click
    /// runs go through FinishClickSequence.
    /// </summary>
    private readonly Action<TrayCommand> _runCommand;
    /// <summary>
    /// These stay null until Initialize and are set back to null by Dispose; ApplyMenuState checks
    /// them before it writes to any of them.
    /// </summary>
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _menu;
    private ToolStripMenuItem? _enabledItem;
    private ToolStripMenuItem? _switchChatTypeItem;
    private System.Windows.Forms.Timer? _clickTimer;
    /// <summary>
    /// Number of left presses in the current run; FinishClickSequence resets it to zero.
    /// </summary>
    private int _clickCount;

    public WinFormsTrayHost(Action<TrayCommand> runCommand)
    {
        _runCommand = runCommand;
    }

    public void Initialize()
    {
        // Keep WinUI's DispatcherQueue synchronization context on this thread.
        WindowsFormsSynchronizationContext.AutoInstall = false;

        _menu = new ContextMenuStrip();
        // Only these two items are kept in fields, because ApplyMenuState later updates the check
        // mark and the label; the other items are never touched again.
        _enabledItem = AddItem("Enabled", TrayCommand.ToggleEnabled);
        AddItem("Next Preset", TrayCommand.NextPreset);
        _switchChatTypeItem = AddItem("Switch Chat Type", TrayCommand.SwitchChatType);
        _menu.Items.Add(new ToolStripSeparator());
        AddItem("Controls / Keybinds", TrayCommand.OpenControlsKeybinds);
        AddItem("Edit Quick Chats", TrayCommand.OpenQuickChatsEditor);
        AddItem("Options", TrayCommand.OpenOptions);
        AddItem("Backup/Restore", TrayCommand.OpenBackupRestore);
        _menu.Items.Add(new ToolStripSeparator());
        AddItem("Instructions", TrayCommand.OpenInstructions);
        AddItem("Setup Wizard", TrayCommand.OpenGettingStarted);
        AddItem("Check for Updates", TrayCommand.CheckForAppUpdates);
        AddItem("Contact Support", TrayCommand.SendSupportEmail);
        AddItem("Activate", TrayCommand.OpenActivate);
        AddItem("About", TrayCommand.OpenAbout);
        _menu.Items.Add(new ToolStripSeparator());
        AddItem("Exit", TrayCommand.Exit);

        // The interval is the system double-click time in milliseconds, so a run ends once that
        // long passes with no new press. Example with 500 ms: presses at 0, 300 and 700 ms restart
        // the timer each time, it fires at 1200 ms with a count of 3, and Controls / Keybinds
        // opens.
        _clickTimer = new System.Windows.Forms.Timer { Interval = SystemInformation.DoubleClickTime };
        _clickTimer.Tick += (_, _) => FinishClickSequence();

        _notifyIcon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = AppName,
            ContextMenuStrip = _menu,
            Visible = true
        };
        // Non-left presses are ignored here; a right press opens ContextMenuStrip through
        // NotifyIcon's own handling.
        _notifyIcon.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Every press (including the one Windows reports as a double-click) restarts the window.
            _clickCount++;
            // Stop followed by Start restarts the countdown from the full interval instead of
            // letting it keep running.
            _clickTimer.Stop();
            _clickTimer.Start();
        };
    }

    /// <summary>
    /// Shows the enabled check, the current preset and the chat type.
    /// </summary>
    public void ApplyMenuState(TrayMenuState state)
    {
        if (_notifyIcon is null || _enabledItem is null || _switchChatTypeItem is null)
        {
            return;
        }

        _enabledItem.Checked = state.IsEnabled;
        _switchChatTypeItem.Text = $"Switch Chat Type ({state.ChatType})";

        // Example: enabled, preset "Default", chat "Team" gives three lines: "Custom Quick Chats",
        // "Preset: Default", "Chat: Team". A long preset name can push the chat line past the cut
        // below.
        var text = $"{AppName}{(state.IsEnabled ? string.Empty : " (disabled)")}\nPreset: {state.CurrentPresetName}\nChat: {state.ChatType}";
        // NotifyIcon.Text allows at most 127 characters.
        _notifyIcon.Text = text.Length > 127 ? text[..127] : text;
    }

    public void ShowBalloon(string title, string message, AppBalloonIcon icon)
    {
        // Any AppBalloonIcon value other than Warning or Error shows as Info.
        var tipIcon = icon switch
        {
            AppBalloonIcon.Warning => ToolTipIcon.Warning,
            AppBalloonIcon.Error => ToolTipIcon.Error,
            _ => ToolTipIcon.Info
        };
        // The balloon timeout is 3000 ms; with no icon (before Initialize or after Dispose)
        // nothing is shown.
        _notifyIcon?.ShowBalloonTip(3000, title, message, tipIcon);
    }

    public void Dispose()
    {
        _clickTimer?.Dispose();
        _clickTimer = null;
        if (_notifyIcon is not null)
        {
            // Hiding the icon before disposing it takes it out of the tray at once; every step
            // checks for null, so calling Dispose a second time changes nothing.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            _notifyIcon = null;
        }

        _menu?.Dispose();
        _menu = null;
    }

    private ToolStripMenuItem AddItem(string text, TrayCommand command)
    {
        var item = new ToolStripMenuItem(text);
        item.Click += (_, _) => _runCommand(command);
        // Called only from Initialize after _menu has been created, which is why the
        // null-forgiving operator holds.
        _menu!.Items.Add(item);
        return item;
    }

    private void FinishClickSequence()
    {
        _clickTimer?.Stop();
        // The count is copied and reset before the command runs, so presses made while the command
        // opens a window start a new run.
        var count = _clickCount;
        _clickCount = 0;

        // A single click, or six or more clicks, maps to no command and is dropped.
        TrayCommand? command = count switch
        {
            2 => TrayCommand.OpenQuickChatsEditor,
            3 => TrayCommand.OpenControlsKeybinds,
            4 => TrayCommand.OpenOptions,
            5 => TrayCommand.CheckForAppUpdates,
            _ => null
        };

        if (command is { } value)
        {
            _runCommand(value);
        }
    }
}
