/*
 * Builds a scrolling instructions page: a header, a table of contents, nine numbered help
 * sections, a row of shortcut buttons, a tips banner and a footer with Contact Support and Close.
 * Each section border is stored under an anchor id, and the table of contents scrolls to a section
 * by looking up that id. The page opens no windows itself; its buttons raise public events, and
 * the hosting window decides what to do. On load the Close button takes focus, and Escape raises
 * the same close request as that button.
 */
using System;
using System.Collections.Generic;
using CustomQuickChats.Utilities;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace CustomQuickChats.WinUI.Views;

public sealed class InstructionsPage : Page
{
    /// <summary>
    /// Maps anchor ids to section borders for the table of contents. Keys are compared ordinally,
    /// so an id must match exactly, including case, and registering the same id twice keeps the
    /// later border.
    /// </summary>
    private readonly Dictionary<string, Border> _sectionAnchors = new(StringComparer.Ordinal);
    private ScrollViewer? _scrollViewer;
    /// <summary>
    /// Held as a field so the Loaded handler can move keyboard focus onto it.
    /// </summary>
    private Button? _closeButton;
    /// <summary>
    /// Raised by the Close button and by Escape; the page never closes itself, so a host must
    /// subscribe for either to have an effect.
    /// </summary>
    public event EventHandler? RequestClose;
    /// <summary>
    /// Raised from two places: the subtitle link in the header and the Setup Wizard button in the
    /// bottom row.
    /// </summary>
    public event EventHandler? OpenGettingStartedRequested;
    public event EventHandler? OpenAboutRequested;
    public event EventHandler? OpenActivateRequested;
    public event EventHandler? OpenUpdatesRequested;
    public event EventHandler? OpenControlsRequested;
    /// <summary>
    /// Kept separate from OpenControlsRequested so a host can tell the game-session button apart
    /// from the general Controls / Keybinds button.
    /// </summary>
    public event EventHandler? OpenControlsGameSessionTabRequested;
    public event EventHandler? OpenQuickChatsEditorRequested;
    public event EventHandler? OpenOptionsRequested;
    public event EventHandler? OpenBackupRestoreRequested;
    public event EventHandler? OpenSupportContactRequested;

    public InstructionsPage(CustomQuickChats.Core.AppCoordinator coordinator)
    {
        // Settings are read once here, so the secondary-menu instruction reflects the preferred
        // input mode and activation counts at construction and does not change while the page
        // stays open.
        var settings = coordinator.SettingsService.LoadOrCreate();
        var chatMenuInstruction = QuickChatInstructionText.DescribeSecondaryChatInstruction(
            QuickChatInstructionText.ResolveSecondaryMenuActivationCountForInstructions(
                settings.SetupWizardPreferredInputMode,
                settings.SecondaryMenuActivationCount,
                settings.ControllerSecondaryMenuActivationCount));

        Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CqcBackgroundBrush"];

        var header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title("Instructions"),
            WinUiPageHelper.BuildInstructionSubtitle(() => OpenGettingStartedRequested?.Invoke(this, EventArgs.Empty)));

        // Each pair is the link text and the anchor id it jumps to; every id must equal an id
        // registered by AddSection or the dedicated section builders, otherwise JumpToSection
        // finds nothing and the link does nothing.
        var tocEntries = new[]
        {
            ("Basics", "basics"),
            ("Sending chats", "sending"),
            ("Tray menu", "tray"),
            ("Controls / Keybinds", "controls"),
            ("Edit Quick Chats", "edit-chats"),
            ("Game Session Counter", "session-counter"),
            ("Options", "options"),
            ("Overlay", "overlay"),
            ("Backup/Restore", "backup-restore")
        };

        // Receives the numbered sections in call order; the displayed numbers are passed
        // explicitly, so reordering these calls without renumbering puts sections out of sequence.
        var content = new StackPanel
        {
            Spacing = 24,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        AddSection(content, 1, "basics", "Basics",
            "Custom Quick Chats allows you to send custom messages from your controller and/or keyboard while you game.",
            "The app runs from the Windows system tray. You can double-click the tray icon to open the Edit Quick Chats page.",
            "Triple-click the tray icon to open Controls / Keybinds.",
            "Four clicks open Options. Five clicks open Updates.",
            "Custom Quick Chats and the overlays only work while your game is the active foreground window.");

        AddSection(content, 2, "sending", "Sending a quick chat",
            "Under Controls / Keybinds → Chat Controls, bind Chat Keys to match Rocket League's Public, Team, and Party chat keys.",
            "Bind each Chat Trigger direction under Controller Triggers or Keyboard Triggers — use whichever input you play with.",
            "Primary chats: press two Chat Trigger directions (this is usually done on the D-pad) in a row (example: Left, then Up).",
            chatMenuInstruction);

        AddSection(content, 3, "tray", "Tray menu (right-click the icon)",
            "Enabled checkbox — turn Custom Quick Chats operations on/off without closing the app.",
            "Next Preset — this option will switch to the next customized preset in your list.",
            "Switch Chat Type — cycle between Public, Team, and Party chat types (only if enabled).",
            "Controls / Keybinds, Edit Quick Chats, and Options open the main setup pages.");
        // Section 4 needs subsections, so a dedicated method builds it and still registers its
        // anchor.
        AddControlsKeybindsSection(content);
        // Passing a Button as the fifth argument selects the overload that attaches it to the
        // section.
        AddSection(content, 5, "edit-chats", "Edit Quick Chats",
            ActionButton("Edit Quick Chats", "Open Edit Quick Chats.", () => OpenQuickChatsEditorRequested?.Invoke(this, EventArgs.Empty)),
            "The grid is 4×4 per menu: Primary and Secondary menus, four category rows, four direction columns.",
            "Presets are separate message sets — click one to edit, drag to reorder, use the checkbox to enable or disable.",
            "Right-click in the preset area to Create New Preset/Save as New Preset/Cut/Copy/Paste/Rename/Delete presets.",
            "Double-click a preset name to rename it easier.",
            "Reset All to Defaults restores every preset to factory Rocket League messages.");

        // Section 6 mixes bullets, numbered steps and a button, so it has its own builder.
        AddGameSessionCounterSection(content);

        AddSection(content, 7, "options", "Options",
            ActionButton("Options", "Open Options.", () => OpenOptionsRequested?.Invoke(this, EventArgs.Empty)),
            "First Press Timeout — this is how long the on-screen chat menu stays open between direction presses.",
            "Sound chimes are audio cues that help you know when an app operation has been used while in-game.",
            "Choose between a Dark and Light theme for the Custom Quick Chats app.",
            "Toggle on/off the win/loss Game Session Counter's Game Bar overlay.");

        AddSection(content, 8, "overlay", "Overlay",
            "The Xbox Game Bar overlay widgets show app status, custom message menus, and the game session counter.",
            "Pin the widgets so they stay on screen while in-game. The widgets can be repositioned to your liking.",
            "If desktop clicks fail where widgets were pinned, press Win+G, click the mouse icon on Game Bar, and enable click-through.");

        AddSection(content, 9, "backup-restore", "Backup/Restore",
            ActionButton("Backup/Restore", "Open Backup/Restore.", () => OpenBackupRestoreRequested?.Invoke(this, EventArgs.Empty)),
            "Every save creates a timestamped settings snapshot automatically.",
            "Open Backup/Restore from the tray menu to browse backups, open the backup folder, or restore a previous snapshot.",
            "Your current settings are backed up automatically before any restore.",
            "Select a backup and click Restore Selected, or use Open Folder to view files on disk. Click Refresh to update the list.");

        // Order of the scrolled body: table of contents, separator, the numbered sections, then
        // the shortcut buttons; the tips banner is appended after this as the last child.
        var body = new StackPanel
        {
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Children =
            {
                WinUiPageHelper.BuildInstructionsTableOfContents(tocEntries, JumpToSection),
                WinUiPageHelper.BuildInstructionSectionSeparator(),
                content,
                WinUiPageHelper.BuildInstructionActionButtonRow(
                    ActionButton("About", "Open About.", () => OpenAboutRequested?.Invoke(this, EventArgs.Empty)),
                    ActionButton("Activate", "Open license activation.", () => OpenActivateRequested?.Invoke(this, EventArgs.Empty)),
                    ActionButton("Updates", "Check for app updates.", () => OpenUpdatesRequested?.Invoke(this, EventArgs.Empty)),
                    ActionButton("Setup Wizard", "Open the guided first-time setup walkthrough.", () => OpenGettingStartedRequested?.Invoke(this, EventArgs.Empty)))
            }
        };

        var tipsBanner = WinUiPageHelper.InstructionTipsBanner(
            "Tips: for a game like Rocket League, you will want to unbind the quick-chat bindings so the game and this app do not both send messages. If nothing sends, check Enabled in the tray, confirm the preset checkbox is on, and verify Chat Keys match in-game.");
        // Stretch is set after construction so the banner spans the body width like the other
        // children.
        tipsBanner.HorizontalAlignment = HorizontalAlignment.Stretch;
        body.Children.Add(tipsBanner);

        _scrollViewer = WinUiPageHelper.CreateNestedScrollViewer(body, preserveFocusOnPointerPress: false);

        // The page only raises OpenSupportContactRequested; what contacting support does is left
        // to the host.
        var contactButton = new Button
        {
            Content = "Contact Support",
            MinWidth = 120
        };
        contactButton.Click += (_, _) => OpenSupportContactRequested?.Invoke(this, EventArgs.Empty);

        _closeButton = WinUiPageHelper.CloseButton(() => RequestClose?.Invoke(this, EventArgs.Empty));

        var footer = WinUiPageHelper.BuildFooter(contactButton, _closeButton);
        Content = WinUiPageHelper.BuildPageShell(
            header,
            _scrollViewer,
            footer,
            null,
            false,
            false,
            true);

        // Focus is requested on Loaded, once the button is in the live tree; starting on Close
        // lets Enter or Space dismiss the page straight away.
        Loaded += (_, _) => _closeButton.Focus(FocusState.Programmatic);
        // Key presses not consumed by a focused child bubble up to the page and reach OnKeyDown,
        // which acts only on Escape.
        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// Builds one section through the helper, registers its border under anchorId for
    /// table-of-contents jumps, then appends it; a null actionButton means the section has no
    /// button.
    /// </summary>
    private void AddSection(StackPanel parent, int number, string anchorId, string title, Button? actionButton, params string[] bullets)
    {
        var border = WinUiPageHelper.BuildInstructionSection(number, anchorId, title, bullets, actionButton: actionButton);
        _sectionAnchors[anchorId] = border;
        parent.Children.Add(border);
    }

    /// <summary>
    /// Bullets-only form; text cannot bind to Button?, so calls whose fifth argument is a string
    /// land here and forward a null button.
    /// </summary>
    private void AddSection(StackPanel parent, int number, string anchorId, string title, params string[] bullets) =>
        AddSection(parent, number, anchorId, title, null, bullets);

    /// <summary>
    /// Builds section 6 with bullets, numbered in-game steps and a button that raises
    /// OpenControlsGameSessionTabRequested, then registers it under the session-counter id the
    /// table of contents uses.
    /// </summary>
    private void AddGameSessionCounterSection(StackPanel parent)
    {
        var border = WinUiPageHelper.BuildInstructionSection(
            6,
            "session-counter",
            "Game Session Counter",
            bullets: new[]
            {
                "Tracks a running win/loss net score for your game session. Shown on the Game Bar overlay when enabled.",
                "You can turn on/off the win/loss Game Session Counter's Game Bar overlay from the Options page.",
                "Controls / Keybinds → Game Session Counter to set hotkeys for how to control the Game Session Counter."
            },
            numberedSteps: new[]
            {
                "In-game press the Unlock hotkey and the overlay will arm and show your current net score with \"...\" after it.",
                "Once armed, press + for a win or − for a loss. Type the number you want to adjust the score counter by.",
                "Press the Commit hotkey to apply (default: Enter). Esc cancels. Entering a 0 applies no change."
            },
            actionButton: ActionButton("Controls / Keybinds", "Open Controls / Keybinds on the Game Session Counter tab.",
                () => OpenControlsGameSessionTabRequested?.Invoke(this, EventArgs.Empty)));

        _sectionAnchors["session-counter"] = border;
        parent.Children.Add(border);
    }

    /// <summary>
    /// Builds section 4 from three titled subsections; each tuple holds a subsection title, its
    /// bullets and an optional trailing note, which the first subsection sets and the other two
    /// leave null.
    /// </summary>
    private void AddControlsKeybindsSection(StackPanel parent)
    {
        var border = WinUiPageHelper.BuildInstructionSectionWithSubsections(
            4,
            "controls",
            "Controls / Keybinds",
            actionButton: ActionButton("Controls / Keybinds", "Open Controls / Keybinds.", () => OpenControlsRequested?.Invoke(this, EventArgs.Empty)),
            subsections: new[]
            {
                ("App Controls",
                    new[]
                    {
                        "Secondary Menu — this bind opens your secondary quick-chat menu messages.",
                        "Enable/Disable App — turns Custom Quick Chats on/off without closing the app.",
                        "Chat Type Toggle — cycles between Public/Team/Party chat (enable/disable to use what you want).",
                        "Cycle Preset — moves to the next enabled preset in your list, wrapping around at the end.",
                        "Next Preset — switches one preset forward in your list.",
                        "Previous Preset — switches one preset backward in your list."
                    },
                    "Presses can be set to Hold, Single Press, Double Press, or Triple Press for added flexibility."),
                ("Chat Controls",
                    new[]
                    {
                        "Chat Keys — set the keys your game uses for Public/Team/Party chat types. These must match your in-game bindings.",
                        "Public chat key — this keybind should match the key in your game used to bring up the public all-chat window.",
                        "Team chat key — this keybind should match the key in your game used to bring up the team-chat-only window.",
                        "Party chat key — this keybind should match the key in your game used to bring up the party-chat-only window.",
                        "Cycle Toggles — toggles whether each chat type is included in-game. At least one chat type must stay enabled.",
                        "Controller Triggers — Up, Left, Right, and Down map to the four directions on the chat wheel (usually your D-pad).",
                        "Keyboard Triggers — you can use your keyboard to trigger your custom messages as well. Bind them to your preference."
                    },
                    (string?)null),
                ("Game Session Counter",
                    new[]
                    {
                        "Unlock hotkey — arms the win/loss counter on the overlay so you can enter adjustments (default: + and − together).",
                        "Commit hotkey — confirms your entry and updates the score. See Game Session Counter for the full in-game flow."
                    },
                    (string?)null)
            });

        // Registered under controls, matching the table-of-contents entry, so the jump link can
        // find this composite section.
        _sectionAnchors["controls"] = border;
        parent.Children.Add(border);
    }

    /// <summary>
    /// Called by the table of contents with an anchor id; an unknown id is ignored rather than
    /// raising an error.
    /// </summary>
    private void JumpToSection(string anchorId)
    {
        if (!_sectionAnchors.TryGetValue(anchorId, out var section))
            return;

        // Animated scroll that places the section's top about 5% down the viewport; in an
        // 800-pixel-tall viewport that is about 40 pixels, so the heading does not sit flush
        // against the edge.
        section.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.05 });
    }

    /// <summary>
    /// Only Escape is acted on; it raises the same close request as the Close button and marks the
    /// event handled so it is not routed further.
    /// </summary>
    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape)
            return;

        RequestClose?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    /// <summary>
    /// Creates the uniform shortcut button used in sections and the bottom row, with text, tooltip,
    /// minimum width and padding, and runs the supplied callback on every click.
    /// </summary>
    private static Button ActionButton(string text, string tooltip, Action onClick)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 100,
            Padding = new Thickness(12, 6, 12, 6)
        };
        ToolTipService.SetToolTip(button, tooltip);
        // The callbacks passed in raise events with ?.Invoke, so a click with no subscriber does
        // nothing.
        button.Click += (_, _) => onClick();
        return button;
    }
}
