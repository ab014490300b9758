/*
 * Builds a two-pane editor: a sidebar ListView of quick chat presets and a fixed table of message
 * text boxes, one per menu layer and pair of D-pad directions. Selecting a preset copies its
 * messages into the grid rows. Edits flow back through BuildMessagesFromGrid when the user saves,
 * switches presets or creates presets, and saves go to both the preset library and app settings
 * before the coordinator reloads. Unsaved state comes from comparing string snapshots of the grid
 * and of the preset id order against copies taken at load or save. Presets can be dragged to
 * reorder, renamed inline, enabled or disabled, cut, copied, pasted and deleted.
 */
using CustomQuickChats.Core;
using CustomQuickChats.Settings;
using CustomQuickChats.WinUI.Services;
using System.Collections.ObjectModel;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Windows.Foundation;
using Windows.UI;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Exposes HasUnsavedChanges and ConfirmDiscardUnsavedChangesAsync through IConfirmClosePage. The
/// Close button raises RequestClose only after that same confirmation passes.
/// </summary>
public sealed class QuickChatEditorPage : Page, IConfirmClosePage
{
    /// <summary>
    /// Padding applied inside every table cell border: 4 horizontally and 2 vertically.
    /// </summary>
    private static readonly Thickness TableCellPadding = new(4, 2, 4, 2);

    /// <summary>
    /// Layer keys double as the top-level keys of the messages dictionary and set the grid's row
    /// order. Rows with "Normal" are labelled Primary; every other layer is labelled Secondary.
    /// </summary>
    private static readonly string[] LayerKeys = ["Normal", "Layer"];
    private static readonly string[] DirectionKeys = CqcDpadVisuals.DirectionKeys;
    private const double MessageFieldWidth = 400;
    private const double EditorSectionSpacing = 24;
    private const double PresetSidebarWidth = 340;
    private const double PresetControlsColumnWidth = 72;
    private const double PresetNameColumnWidth = PresetSidebarWidth - PresetControlsColumnWidth;
    private const double MenuColumnWidth = 88;
    private const double DirectionColumnWidth = 72;
    private const double TableHeaderRowHeight = 24;
    private const double TableBodyRowHeight = 27;
    /// <summary>
    /// Minimum pointer travel, measured against the list view, before a pressed preset row becomes
    /// a reorder drag. It is compared as a squared distance.
    /// </summary>
    private const double PresetDragThreshold = 4;
    private const double PresetRowFontSize = 12;

    /// <summary>
    /// There is one grid row per layer, first direction and second direction, so the count is the
    /// layer count times the square of the direction count.
    /// </summary>
    private static readonly int MessageGridDataRowCount =
        LayerKeys.Length * DirectionKeys.Length * DirectionKeys.Length;
    private const int MessageGridSectionSpacerRowCount = 1;
    /// <summary>
    /// The preset list is exactly as tall as the message grid's data rows. MessageGridBodyHeight
    /// adds one more row for the spacer between the primary and secondary sections, and the sidebar
    /// matches that with its own spacer row under the list.
    /// </summary>
    private static readonly double PresetListHeight =
        MessageGridDataRowCount * TableBodyRowHeight;
    private static readonly double MessageGridBodyHeight =
        (MessageGridDataRowCount + MessageGridSectionSpacerRowCount) * TableBodyRowHeight;
    /// <summary>
    /// Sum of the four message-table columns: 88 + 72 + 72 + 400 = 632.
    /// </summary>
    private static readonly double MessageGridTableWidth =
        MenuColumnWidth + DirectionColumnWidth * 2 + MessageFieldWidth;

    private readonly AppCoordinator _coordinator;
    private readonly SettingsService _settingsService;
    private readonly AppSettings _settings;
    private readonly QuickChatPresetService _presetService;
    /// <summary>
    /// RefreshPresetList replaces this whole object from the preset service. Add, paste, rename,
    /// toggle and delete change this instance in place and then save it.
    /// </summary>
    private QuickChatPresetLibrary _presetLibrary;
    private readonly StackPanel _messageListPanel = new() { Spacing = 0 };
    /// <summary>
    /// Observable list bound to the ListView. Its order must match _presetLibrary.Presets, because
    /// paste and InsertPresetListItem use an index from one list in the other.
    /// ApplyPresetOrderFromItems restores that match after moves.
    /// </summary>
    private readonly ObservableCollection<PresetListItem> _presetItems = [];
    private readonly ListView _presetListView;
    /// <summary>
    /// Rows built once by BuildGridRows. Each row holds its own message text, which snapshots and
    /// saving read, and the TextBox that edits it.
    /// </summary>
    private readonly List<ChatGridRow> _rows = [];
    /// <summary>
    /// _activePresetId is the preset that list commands target. _loadedEditorPresetId is the preset
    /// whose messages the grid shows. The two differ after SelectPreset is called with loadPreset
    /// false.
    /// </summary>
    private string? _activePresetId;
    private string? _loadedEditorPresetId;
    /// <summary>
    /// Snapshots taken when a preset is loaded or saved. The page is unsaved when the current grid
    /// or id order differs from these strings.
    /// </summary>
    private string _loadedEditorSnapshot = string.Empty;
    private string _loadedPresetOrderSnapshot = string.Empty;
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Guard flags. While they are set, the selection, checkbox and pointer handlers ignore events
    /// raised by programmatic list rebuilding or order syncing.
    /// </summary>
    private bool _isRefreshingPresets;
    private bool _isSyncingPresetOrder;
    /// <summary>
    /// Holds a detached copy of a preset for Paste. When it is null, both Paste menu items are
    /// disabled.
    /// </summary>
    private PresetClipboardState? _presetClipboard;
    /// <summary>
    /// Set only while a row's name edit box is visible. _isCommittingInlineRename stops a second
    /// commit from starting while one is still awaiting its dialogs.
    /// </summary>
    private PresetInlineRenameState? _activeInlineRename;
    private bool _isCommittingInlineRename;
    private MenuFlyout? _presetContextFlyout;
    private MenuFlyout? _presetEmptyContextFlyout;
    private MenuFlyoutItem? _presetPasteItem;
    private MenuFlyoutItem? _presetEmptyPasteItem;
    /// <summary>
    /// Assigned in the constructor before the first LoadSelectedPreset, which ends in
    /// UpdateSaveButtonState.
    /// </summary>
    private Button _saveButton = null!;
    /// <summary>
    /// True while ApplyMessagesToGrid writes TextBox text. The TextChanged handlers check it so
    /// programmatic text is not copied back and unsaved state is not recomputed once per row.
    /// </summary>
    private bool _isApplyingGridMessages;

    /// <summary>
    /// Host grid that layers the drop indicator over the list view. It takes pointer capture during
    /// a drag.
    /// </summary>
    private Grid? _presetListHost;
    private Border? _presetDropIndicator;
    /// <summary>
    /// Drag session state. A press arms a pending drag, and moving past the threshold turns it into
    /// reordering. Indices are positions in _presetItems; the drop index is an insertion slot from
    /// 0 to Count. A pointer id of 0 means no pointer is being tracked.
    /// </summary>
    private bool _isPresetDragPending;
    private bool _isPresetReordering;
    private int _presetDragSourceIndex = -1;
    private int _presetDropTargetIndex = -1;
    private PresetListItem? _presetDragPendingItem;
    private Point _presetDragPressPoint;
    private ScrollViewer? _presetListScrollViewer;
    /// <summary>
    /// Vertical scroll mode saved when a drag disables scrolling. A non-null value means it still
    /// has to be restored.
    /// </summary>
    private ScrollMode? _presetListScrollModeBeforeDrag;
    private Pointer? _presetDragPointer;
    private uint _presetDragPointerId;

    public event EventHandler? RequestClose;

    public bool HasUnsavedChanges => _hasUnsavedChanges;

    /// <summary>
    /// Completes with true at once when nothing is dirty. Otherwise it shows the shared discard
    /// prompt and returns the user's answer.
    /// </summary>
    public Task<bool> ConfirmDiscardUnsavedChangesAsync()
    {
        if (!_hasUnsavedChanges)
        {
            return Task.FromResult(true);
        }

        return WinUiPageHelper.ConfirmDiscardUnsavedChangesAsync(XamlRoot, "quick chat changes");
    }

    /// <summary>
    /// Builds the whole page in code, and the order matters. The list view and flyouts exist before
    /// the grid rows and their TextBoxes. The save button exists before the first
    /// LoadSelectedPreset, which ends in UpdateSaveButtonState. The snapshots are taken last, so
    /// the freshly loaded state counts as saved.
    /// </summary>
    public QuickChatEditorPage(AppCoordinator coordinator)
    {
        _coordinator = coordinator;
        _settingsService = coordinator.SettingsService;
        _settings = coordinator.Settings;

        // The preset library file sits in the same directory as the settings file. LoadOrCreate is
        // given the current settings messages.
        var appDataDirectory = Path.GetDirectoryName(_settingsService.SettingsPath)!;
        var presetPath = Path.Combine(appDataDirectory, "quick-chat-presets.json");
        _presetService = new QuickChatPresetService(presetPath, coordinator.Logger);
        _presetLibrary = _presetService.LoadOrCreate(_settings.Messages);

        // The row template must contain elements named PresetEnabledCheckBox, PresetNameBlock and
        // PresetNameEditBox; TryGetPresetRowControls needs all three to bind a row.
        var presetItemTemplate = (DataTemplate)Application.Current.Resources["CqcPresetListItemDataTemplate"];
        var presetItemStyle = (Style)Application.Current.Resources["CqcPresetListItemStyle"];

        // Height is pinned to PresetListHeight so the list lines up row for row with the message
        // table beside it.
        _presetListView = new ListView
        {
            Tag = "CqcPresetList",
            SelectionMode = ListViewSelectionMode.Single,
            ItemsSource = _presetItems,
            ItemTemplate = presetItemTemplate,
            ItemContainerStyle = presetItemStyle,
            Height = PresetListHeight,
            MinHeight = PresetListHeight,
            MaxHeight = PresetListHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            Background = (Brush)Application.Current.Resources["CqcSurfaceBrush"]
        };
        _presetListView.SelectionChanged += OnPresetListSelectionChanged;
        // Row controls are filled in code by the ContainerContentChanging callback, which resets
        // tags and handlers on recycled containers.
        _presetListView.ContainerContentChanging += PresetList_ContainerContentChanging;
        _presetListView.RightTapped += PresetList_RightTapped;
        _presetListView.KeyDown += PresetList_KeyDown;
        // Kept focusable so Ctrl+C/V/X, Delete, Backspace, F2 and Escape reach PresetList_KeyDown.
        _presetListView.IsTabStop = true;
        _presetListView.UseSystemFocusVisuals = false;

        BuildPresetContextFlyout();

        BuildGridRows();
        BuildMessageListUi();
        _activePresetId = _settings.CurrentQuickChatPresetId;

        var header = WinUiPageHelper.BuildPageHeader(
            WinUiPageHelper.Title("Edit Quick Chats"),
            WinUiPageHelper.Caption("Primary menu: press two D-pad directions. Secondary menu: hold Secondary Menu first, then press two directions. Drag presets to reorder."));

        var messageListContainer = BuildMessageListContainer();

        var presetSidebarContent = new Grid { Width = PresetSidebarWidth, MinWidth = PresetSidebarWidth, RowSpacing = 0 };
        presetSidebarContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        presetSidebarContent.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var presetHeaderRow = CreateTableRow(
            new double[] { PresetSidebarWidth },
            [CreateTableHeaderText("Presets")],
            isHeaderRow: true);

        // A two-pixel accent line laid over the top of the host grid. UpdatePresetDropIndicator
        // moves it down through its top margin. Hit testing is off, so it never takes pointer
        // input away from the list.
        _presetDropIndicator = new Border
        {
            Height = 2,
            Background = (Brush)Application.Current.Resources["CqcAccentBrush"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Margin = new Thickness(4, 0, 4, 0)
        };

        _presetListHost = new Grid();
        _presetListHost.Children.Add(_presetListView);
        _presetListHost.Children.Add(_presetDropIndicator);
        // Registered with handledEventsToo, so these handlers still receive moves, releases and
        // cancels after the ListView's own pointer handling marks them handled. They drive the
        // drag once a row press has armed it.
        _presetListHost.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(PresetListHost_PointerMoved), true);
        _presetListHost.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(PresetListHost_PointerReleased), true);
        _presetListHost.AddHandler(UIElement.PointerCanceledEvent, new PointerEventHandler(PresetListHost_PointerCanceled), true);
        _presetListHost.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(PresetListHost_PointerCaptureLost), true);

        var presetListContent = new StackPanel { Spacing = 0 };
        presetListContent.Children.Add(_presetListHost);
        // Empty row under the list that matches the spacer row in the message table, so both
        // columns end at the same height.
        presetListContent.Children.Add(CreatePresetSectionSpacerRow());

        // Draws left, right and bottom borders only; the header row above supplies the top edge.
        var presetListSurface = new Border
        {
            Tag = "CqcTableSurface",
            BorderBrush = TableBorderBrush,
            BorderThickness = new Thickness(1, 0, 1, 1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = (Brush)Application.Current.Resources["CqcSurfaceBrush"],
            Child = presetListContent
        };

        Grid.SetRow(presetHeaderRow, 0);
        Grid.SetRow(presetListSurface, 1);
        presetSidebarContent.Children.Add(presetHeaderRow);
        presetSidebarContent.Children.Add(presetListSurface);

        var layoutRow = new Grid { ColumnSpacing = EditorSectionSpacing, HorizontalAlignment = HorizontalAlignment.Left };
        layoutRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        layoutRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(presetSidebarContent, 0);
        Grid.SetColumn(messageListContainer, 1);
        layoutRow.Children.Add(presetSidebarContent);
        layoutRow.Children.Add(messageListContainer);

        _saveButton = WinUiPageHelper.CreateSaveChangesButton();
        _saveButton.Click += async (_, _) => await SaveAsync();

        var resetAllButton = new Button { Content = "Reset All to Defaults", MinWidth = 150 };
        resetAllButton.Click += async (_, _) => await ResetAllAsync();

        var closeButton = new Button { Content = "Close", MinWidth = 100 };
        // Close asks first when changes are pending. If the user declines, the page stays open.
        closeButton.Click += async (_, _) =>
        {
            if (!await ConfirmDiscardUnsavedChangesAsync())
            {
                return;
            }

            RequestClose?.Invoke(this, EventArgs.Empty);
        };

        var footer = WinUiPageHelper.BuildFooter(_saveButton, resetAllButton, closeButton);
        footer.Margin = new Thickness(0, 24, 0, 0);

        Content = WinUiPageHelper.BuildPageShell(header, layoutRow, footer);
        // On Loaded, the code refreshes themed resource references and the save button. If the
        // list has no selected item yet, EnsureInitialPresetSelection picks one and loads it.
        Loaded += (_, _) =>
        {
            WinUiThemeService.RefreshThemedResourceReferences(this);
            UpdateSaveButtonState();
            EnsureInitialPresetSelection();
        };

        // Fills the list, loads the chosen preset into the grid, then captures the order snapshot
        // so the starting order is not reported as unsaved.
        RefreshPresetList(_activePresetId);
        LoadSelectedPreset();
        CaptureLoadedPresetOrderSnapshot();
    }

    /// <summary>
    /// Acts only when the list has items but no selected item. It selects the resolved preset by
    /// index and loads it. LoadSelectedPreset skips the load if the grid already shows that preset.
    /// </summary>
    private void EnsureInitialPresetSelection()
    {
        if (_presetItems.Count == 0)
        {
            return;
        }

        if (_presetListView.SelectedItem is PresetListItem)
        {
            return;
        }

        var presetId = ResolvePresetSelectionId(_activePresetId);
        if (presetId is null)
        {
            return;
        }

        _activePresetId = presetId;
        for (var index = 0; index < _presetItems.Count; index++)
        {
            if (string.Equals(_presetItems[index].Preset.Id, presetId, StringComparison.OrdinalIgnoreCase))
            {
                _presetListView.SelectedIndex = index;
                break;
            }
        }

        LoadSelectedPreset();
    }

    /// <summary>
    /// Returns the first candidate that names an existing list item, case-insensitively. It tries
    /// the caller's preference, then the active id, then the settings' current preset id. It falls
    /// back to the first item, or to null for an empty list. Example: preferred "x" is missing and
    /// active "b" is present, so it returns "b".
    /// </summary>
    private string? ResolvePresetSelectionId(string? preferredPresetId)
    {
        if (_presetItems.Count == 0)
        {
            return null;
        }

        string?[] candidates =
        [
            preferredPresetId,
            _activePresetId,
            _settings.CurrentQuickChatPresetId
        ];

        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate) &&
                _presetItems.Any(item => string.Equals(item.Preset.Id, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }

        return _presetItems[0].Preset.Id;
    }

    /// <summary>
    /// Puts the header row above the message rows; BuildMessageListUi fills the panel with the
    /// rows.
    /// </summary>
    private StackPanel BuildMessageListContainer()
    {
        var container = new StackPanel { Spacing = 0 };
        container.Children.Add(CreateListHeader());
        container.Children.Add(_messageListPanel);
        return container;
    }

    /// <summary>
    /// Creates one TextBox per row in _rows and wires its TextChanged back into the row. It appends
    /// one spacer after the final Normal row, where both direction keys equal the last entry of
    /// DirectionKeys; that spacer separates primary rows from secondary rows.
    /// </summary>
    private void BuildMessageListUi()
    {
        _messageListPanel.Children.Clear();

        foreach (var row in _rows)
        {
            var isLastPrimaryMenuRow =
                string.Equals(row.LayerKey, "Normal", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(row.CategoryKey, DirectionKeys[^1], StringComparison.OrdinalIgnoreCase) &&
                string.Equals(row.DirectionKey, DirectionKeys[^1], StringComparison.OrdinalIgnoreCase);

            // Fixed height and width keep every message row at TableBodyRowHeight and inside the
            // 400-wide column.
            var messageBox = new TextBox
            {
                Text = row.Message,
                Height = 22,
                MinHeight = 22,
                MaxHeight = 22,
                Width = MessageFieldWidth,
                MaxWidth = MessageFieldWidth,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(0)
            };

            WinUiPageHelper.ApplyQuickChatMessageFieldStyle(messageBox);

            // Edits go straight into row.Message, which snapshots and BuildMessagesFromGrid read.
            // The guard skips text written by ApplyMessagesToGrid.
            messageBox.TextChanged += (_, _) =>
            {
                if (_isApplyingGridMessages)
                {
                    return;
                }

                row.Message = messageBox.Text;
                MarkUnsaved();
            };

            row.MessageBox = messageBox;

            var messageRow = CreateMessageGridRow(row.Menu, row.CategoryKey, row.DirectionKey, messageBox, isHeaderRow: false);
            _messageListPanel.Children.Add(messageRow);

            if (isLastPrimaryMenuRow)
            {
                _messageListPanel.Children.Add(CreateMenuSectionSpacerRow());
            }
        }
    }

    /// <summary>
    /// Spans the full table width with only a bottom border, leaving an empty band between the
    /// primary and secondary rows.
    /// </summary>
    private static Border CreateMenuSectionSpacerRow()
        => new()
        {
            Tag = "CqcTableCellBorder",
            Height = TableBodyRowHeight,
            MinHeight = TableBodyRowHeight,
            Width = MessageGridTableWidth,
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderBrush = TableBorderBrush,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

    private static Border CreatePresetSectionSpacerRow()
        => new()
        {
            Height = TableBodyRowHeight,
            MinHeight = TableBodyRowHeight,
            Background = null
        };

    /// <summary>
    /// Fits the taller of the two columns plus page padding and fixed chrome amounts. Each column
    /// is a header row, its body and one trailing row. Only the message body includes the spacer
    /// row, so the message column is one 27-pixel row taller.
    /// </summary>
    internal static int ComputePreferredClientHeight()
    {
        var padding = WinUiPageHelper.GetPagePadding();
        var fixedChrome =
            56 +
            WinUiPageHelper.ContentAreaMargin.Top +
            48 +
            4;

        var presetColumnHeight =
            TableHeaderRowHeight + PresetListHeight + TableBodyRowHeight;
        var messageColumnHeight =
            TableHeaderRowHeight + MessageGridBodyHeight + TableBodyRowHeight;
        var contentHeight = Math.Max(presetColumnHeight, messageColumnHeight);

        return (int)Math.Ceiling(
            padding.Top + padding.Bottom + fixedChrome + contentHeight);
    }

    /// <summary>
    /// Width is sidebar plus gap plus message table plus horizontal padding: 340 + 24 + 632 = 996
    /// before padding.
    /// </summary>
    internal static int ComputePreferredClientWidth()
    {
        var padding = WinUiPageHelper.GetPagePadding();

        return (int)Math.Ceiling(
            PresetSidebarWidth + EditorSectionSpacing + MessageGridTableWidth +
            padding.Left + padding.Right);
    }

    private static Grid CreateListHeader()
        => CreateTableRow(
            new double[] { MenuColumnWidth, DirectionColumnWidth, DirectionColumnWidth, MessageFieldWidth },
            new[] { "Menu", "1st Press", "2nd Press", "Quick Chat Text"
            }.Select(label => (UIElement)CreateTableHeaderText(label)).ToArray(),
            isHeaderRow: true);

    /// <summary>
    /// Body rows use the same column widths as the header so their cell borders line up. The two
    /// direction columns show glyphs from CqcDpadVisuals.
    /// </summary>
    private static Grid CreateMessageGridRow(
        string menu,
        string firstDirection,
        string secondDirection,
        UIElement messageCell,
        bool isHeaderRow,
        bool suppressBottomBorder = false)
        => CreateTableRow(
            new double[] { MenuColumnWidth, DirectionColumnWidth, DirectionColumnWidth, MessageFieldWidth },
            [
                CreateTableBodyText(menu, fontSize: PresetRowFontSize, horizontalAlignment: HorizontalAlignment.Center),
                CqcDpadVisuals.CreateDirectionGlyphText(firstDirection),
                CqcDpadVisuals.CreateDirectionGlyphText(secondDirection),
                messageCell
            ],
            isHeaderRow,
            suppressBottomBorder);

    /// <summary>
    /// Builds a fixed-width grid row. Cells must not outnumber columnWidths, because each cell
    /// reads its width by index. Header rows use TableHeaderRowHeight and all others
    /// TableBodyRowHeight.
    /// </summary>
    private static Grid CreateTableRow(
        double[] columnWidths,
        UIElement[] cells,
        bool isHeaderRow,
        bool suppressBottomBorder = false)
    {
        var row = new Grid
        {
            Height = isHeaderRow ? TableHeaderRowHeight : TableBodyRowHeight,
            ColumnSpacing = 0
        };

        for (var i = 0; i < columnWidths.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(columnWidths[i])
            });
        }

        for (var i = 0; i < cells.Length; i++)
        {
            AddTableCell(row, i, columnWidths[i], cells[i], isHeaderRow, suppressBottomBorder);
        }

        return row;
    }

    /// <summary>
    /// Every cell draws its right edge, and its bottom edge unless suppressed. Only the first
    /// column draws a left edge and only header rows draw a top edge, so neighbouring cells and
    /// stacked rows meet on single lines. Example: column 2 of a body row gets thickness (0,0,1,1).
    /// </summary>
    private static void AddTableCell(
        Grid row,
        int columnIndex,
        double width,
        UIElement content,
        bool isHeaderRow,
        bool suppressBottomBorder = false)
    {
        ApplyTableCellContentAlignment(content);

        var cellFrame = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        cellFrame.Children.Add(content);

        var border = new Border
        {
            Tag = "CqcTableCellBorder",
            BorderBrush = TableBorderBrush,
            BorderThickness = new Thickness(
                columnIndex == 0 ? 1 : 0,
                isHeaderRow ? 1 : 0,
                1,
                suppressBottomBorder ? 0 : 1),
            Padding = TableCellPadding,
            Width = width,
            MinWidth = width,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = cellFrame
        };
        
        Grid.SetColumn(border, columnIndex);
        row.Children.Add(border);
    }

    /// <summary>
    /// Text boxes and grids stretch to fill their cell, and other elements are centered. Content
    /// that is not a FrameworkElement is left untouched.
    /// </summary>
    private static void ApplyTableCellContentAlignment(UIElement content)
    {
        if (content is not FrameworkElement element)
        {
            return;
        }

        element.VerticalAlignment = content is Grid
            ? VerticalAlignment.Stretch
            : VerticalAlignment.Center;
        element.HorizontalAlignment = content switch
        {
            TextBox => HorizontalAlignment.Stretch,
            Grid => HorizontalAlignment.Stretch,
            _ => HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// Header text is bold, uses the preset-row font size and always uses the primary text brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Controls.TextBlock CreateTableHeaderText(
        string text,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center,
        TextAlignment textAlignment = TextAlignment.Center) =>
        new()
        {
            Text = text,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
            FontSize = PresetRowFontSize,
            Foreground = (Brush)Application.Current.Resources["CqcTextPrimaryBrush"],
            Tag = "brush:CqcTextPrimaryBrush",
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = horizontalAlignment,
            TextAlignment = textAlignment
        };

    /// <summary>
    /// When no foreground is passed, the block uses the primary text brush at 0.9 opacity and is
    /// tagged with that brush's resource name. An explicit foreground keeps full opacity and gets
    /// no tag.
    /// </summary>
    private static TextBlock CreateTableBodyText(
        string text,
        Microsoft.UI.Xaml.Media.FontFamily? fontFamily = null,
        double fontSize = 12,
        Windows.UI.Text.FontWeight? fontWeight = null,
        Brush? foreground = null,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Center,
        TextAlignment textAlignment = TextAlignment.Center)
    {
        var resolvedForeground = foreground
            ?? (Brush)Application.Current.Resources["CqcTextPrimaryBrush"];
        var block = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            Foreground = resolvedForeground,
            Tag = foreground is null ? "brush:CqcTextPrimaryBrush" : null,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = horizontalAlignment,
            TextAlignment = textAlignment,
            Opacity = foreground is null ? 0.9 : 1.0
        };

        if (fontFamily is not null)
        {
            block.FontFamily = fontFamily;
        }

        if (fontWeight is not null)
        {
            block.FontWeight = fontWeight.Value;
        }

        if (foreground is not null)
        {
            block.Foreground = foreground;
        }

        return block;
    }
    /// <summary>
    /// Looked up from application resources on every access, so each new border gets the brush that
    /// is current when it is created.
    /// </summary>
    private static Brush TableBorderBrush =>
        (Brush)Application.Current.Resources["CqcBorderBrush"];

    /// <summary>
    /// Skips recycled containers and non-preset items. The real binding is deferred to an update
    /// callback in a later phase of the same realization pass.
    /// </summary>
    private void PresetList_ContainerContentChanging(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue || args.Item is not PresetListItem)
        {
            return;
        }

        args.RegisterUpdateCallback(PresetList_UpdateContainerContent);
    }

    /// <summary>
    /// Binds a realized container to its item. Tags point the checkbox, name block, edit box and
    /// template root back at the item. Each handler is removed before it is added, so a recycled
    /// container never holds the same handler twice.
    /// </summary>
    private void PresetList_UpdateContainerContent(
        ListViewBase sender,
        ContainerContentChangingEventArgs args)
    {
        if (args.Item is not PresetListItem item)
        {
            return;
        }

        if (args.ItemContainer is not ListViewItem container ||
            container.ContentTemplateRoot is not Grid root)
        {
            return;
        }

        if (!TryGetPresetRowControls(root, out var checkBox, out var nameBlock, out var nameEditBox))
        {
            return;
        }

        checkBox.Tag = item;
        // Detaching before setting IsChecked keeps the programmatic value from reaching
        // PresetEnabledCheckBox_Changed, which would save the library.
        checkBox.Checked -= PresetEnabledCheckBox_Changed;
        checkBox.Unchecked -= PresetEnabledCheckBox_Changed;
        checkBox.IsChecked = item.Preset.Enabled;
        checkBox.Checked += PresetEnabledCheckBox_Changed;
        checkBox.Unchecked += PresetEnabledCheckBox_Changed;

        nameBlock.Text = item.Preset.Name;
        nameBlock.Foreground = (Brush)Application.Current.Resources["CqcTextPrimaryBrush"];
        // Disabled presets are dimmed to 0.55 opacity; the checkbox handler applies the same rule
        // when the box is toggled.
        nameBlock.Opacity = item.Preset.Enabled ? 1 : 0.55;
        nameBlock.Tag = item;
        ToolTipService.SetToolTip(nameBlock, item.Preset.Name);
        nameBlock.DoubleTapped -= PresetName_DoubleTapped;
        nameBlock.DoubleTapped += PresetName_DoubleTapped;

        nameEditBox.Text = item.Preset.Name;
        nameEditBox.Tag = item;
        nameEditBox.KeyDown -= PresetNameEdit_KeyDown;
        nameEditBox.KeyDown += PresetNameEdit_KeyDown;
        nameEditBox.LostFocus -= PresetNameEdit_LostFocus;
        nameEditBox.LostFocus += PresetNameEdit_LostFocus;

        // A recycled container shows the name block unless its edit box belongs to the rename in
        // progress.
        if (_activeInlineRename is null || !ReferenceEquals(_activeInlineRename.EditBox, nameEditBox))
        {
            nameEditBox.Visibility = Visibility.Collapsed;
            nameBlock.Visibility = Visibility.Visible;
        }

        container.Opacity = 1;
        root.Tag = item;
        root.PointerPressed -= PresetRow_PointerPressed;
        root.PointerPressed += PresetRow_PointerPressed;
    }

    /// <summary>
    /// Looks up the three named controls in a row template root and returns false if any of them is
    /// missing.
    /// </summary>
    private static bool TryGetPresetRowControls(
        Grid root,
        out CheckBox checkBox,
        out TextBlock nameBlock,
        out TextBox nameEditBox)
    {
        checkBox = (CheckBox)root.FindName("PresetEnabledCheckBox");
        nameBlock = (TextBlock)root.FindName("PresetNameBlock");
        nameEditBox = (TextBox)root.FindName("PresetNameEditBox");
        return checkBox is not null && nameBlock is not null && nameEditBox is not null;
    }

    /// <summary>
    /// Ignored during list rebuilds and drags. MovePresetToDropIndex runs while _isPresetReordering
    /// is still set and calls SelectPreset itself.
    /// </summary>
    private void OnPresetListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshingPresets || _isPresetReordering || _presetListView.SelectedItem is not PresetListItem item)
        {
            return;
        }

        SelectPreset(item);
    }

    /// <summary>
    /// A left-button press on a row's own area arms a possible drag. Presses on the checkbox or on
    /// a visible name edit box are left to those controls.
    /// </summary>
    private void PresetRow_PointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_isRefreshingPresets || _isSyncingPresetOrder || _isPresetReordering)
        {
            return;
        }

        if (sender is not FrameworkElement root || root.Tag is not PresetListItem item)
        {
            return;
        }

        if (IsPresetInteractiveControl(e.OriginalSource as DependencyObject))
        {
            return;
        }

        var point = e.GetCurrentPoint(root);
        if (!point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        BeginPresetDragPending(item, e);
    }
    /// <summary>
    /// Records the item, its index as both the source and the first drop slot, the pointer, and the
    /// press point relative to the list view. No capture or visual change happens until the
    /// threshold is crossed.
    /// </summary>
    private void BeginPresetDragPending(PresetListItem item, PointerRoutedEventArgs e)
    {
        var index = _presetItems.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        _isPresetDragPending = true;
        _presetDragPendingItem = item;
        _presetDragSourceIndex = index;
        _presetDropTargetIndex = index;
        _presetDragPointer = e.Pointer;
        _presetDragPointerId = e.Pointer.PointerId;
        _presetDragPressPoint = e.GetCurrentPoint(_presetListView).Position;
    }

    /// <summary>
    /// PointerId 0 means nothing is tracked. Outside a session every pointer is ignored, and during
    /// one any other pointer is ignored.
    /// </summary>
    private bool IsTrackedPresetDragPointer(Pointer pointer) =>
        _presetDragPointerId != 0 && pointer.PointerId == _presetDragPointerId;

    /// <summary>
    /// Turns a pending press into a reorder once the pointer, still in contact, has moved at least
    /// the threshold. It then captures the pointer on the host so moves keep arriving outside the
    /// list. After that, every move updates the drop slot.
    /// </summary>
    private void PresetListHost_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!IsTrackedPresetDragPointer(e.Pointer))
        {
            return;
        }

        if (_isPresetDragPending && !_isPresetReordering)
        {
            if (!e.Pointer.IsInContact || !HasExceededPresetDragThreshold(e))
            {
                return;
            }

            BeginPresetReorderDrag();

            _presetListHost?.CapturePointer(e.Pointer);
        }

        if (_isPresetReordering)
        {
            UpdatePresetDropTargetFromPointer(e);
        }

        e.Handled = true;
    }

    /// <summary>
    /// A release before the threshold counts as a plain click: the session ends and the ListView's
    /// own selection stands. A release during a reorder takes the final pointer position into
    /// account and applies the move.
    /// </summary>
    private void PresetListHost_PointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!IsTrackedPresetDragPointer(e.Pointer))
        {
            return;
        }

        if (_isPresetDragPending && !_isPresetReordering)
        {
            EndPresetDragSession();
            return;
        }

        if (_isPresetReordering)
        {
            UpdatePresetDropTargetFromPointer(e);
            CompletePresetReorder();
            e.Handled = true;
        }
    }

    /// <summary>
    /// A cancelled pointer ends any pending or active drag without moving anything.
    /// </summary>
    private void PresetListHost_PointerCanceled(object sender, PointerRoutedEventArgs e)
    {
        if (!IsTrackedPresetDragPointer(e.Pointer))
        {
            return;
        }

        if (_isPresetDragPending || _isPresetReordering)
        {
            EndPresetDragSession();
        }

        e.Handled = true;
    }

    /// <summary>
    /// Losing capture ends the session without a move. The capture loss caused by
    /// EndPresetDragSession's own release is filtered out, because the pointer id has already been
    /// reset to 0.
    /// </summary>
    private void PresetListHost_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
    {
        if (!IsTrackedPresetDragPointer(e.Pointer))
        {
            return;
        }

        EndPresetDragSession();
    }

    /// <summary>
    /// The squared-distance test avoids a square root. With a 4-pixel threshold, moving 3 right and
    /// 3 down gives 18 ≥ 16, so the drag starts.
    /// </summary>
    private bool HasExceededPresetDragThreshold(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_presetListView).Position;
        var dx = point.X - _presetDragPressPoint.X;
        var dy = point.Y - _presetDragPressPoint.Y;
        return dx * dx + dy * dy >= PresetDragThreshold * PresetDragThreshold;
    }

    /// <summary>
    /// Selects the dragged item and freezes list scrolling so pointer movement only moves the
    /// indicator. It then shows the indicator at the source slot.
    /// </summary>
    private void BeginPresetReorderDrag()
    {
        _isPresetDragPending = false;
        _isPresetReordering = true;
        if (_presetDragPendingItem is not null)
        {
            _presetListView.SelectedItem = _presetDragPendingItem;
        }

        DisablePresetListScroll();
        UpdatePresetDropIndicator(_presetDropTargetIndex);
    }

    /// <summary>
    /// The indicator is only repositioned when the computed slot changes.
    /// </summary>
    private void UpdatePresetDropTargetFromPointer(PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(_presetListView).Position;
        var dropIndex = GetPresetDropIndexFromY(point.Y);
        if (dropIndex != _presetDropTargetIndex)
        {
            UpdatePresetDropIndicator(dropIndex);
        }
    }

    /// <summary>
    /// Applies the move only when reordering is active and both indices are valid. The finally
    /// block resets the indicator, scroll mode and capture even if the move throws.
    /// </summary>
    private void CompletePresetReorder()
    {
        try
        {
            if (_isPresetReordering && _presetDragSourceIndex >= 0 && _presetDropTargetIndex >= 0)
            {
                MovePresetToDropIndex(_presetDragSourceIndex, _presetDropTargetIndex);
            }
        }
        finally
        {
            EndPresetDragSession();
        }
    }

    private void CancelPresetReorder()
    {
        EndPresetDragSession();
    }

    /// <summary>
    /// Safe to call repeatedly: it returns at once when nothing is pending, reordering or tracked.
    /// Otherwise it hides the indicator, restores opacity and scrolling, and clears the indices. It
    /// releases capture last, after the pointer id has been cleared.
    /// </summary>
    private void EndPresetDragSession()
    {
        if (!_isPresetDragPending && !_isPresetReordering && _presetDragPointerId == 0)
        {
            return;
        }

        HidePresetDropIndicator();
        ResetAllPresetContainerOpacity();
        RestorePresetListScroll();

        _isPresetDragPending = false;
        _isPresetReordering = false;
        _presetDragPendingItem = null;
        _presetDragSourceIndex = -1;
        _presetDropTargetIndex = -1;

        var pointer = _presetDragPointer;
        _presetDragPointer = null;
        _presetDragPointerId = 0;

        if (pointer is not null)
        {
            _presetListHost?.ReleasePointerCapture(pointer);
        }
    }

    /// <summary>
    /// Only realized items have containers; ContainerFromIndex yields null for the others, which
    /// are skipped.
    /// </summary>
    private void ResetAllPresetContainerOpacity()
    {
        for (var index = 0; index < _presetItems.Count; index++)
        {
            if (_presetListView.ContainerFromIndex(index) is ListViewItem container)
            {
                container.Opacity = 1;
            }
        }
    }

    /// <summary>
    /// Saves the current vertical scroll mode only once per drag. A second call while scrolling is
    /// already disabled is skipped, so the saved value is never overwritten with Disabled.
    /// </summary>
    private void DisablePresetListScroll()
    {
        EnsurePresetListScrollViewer();
        if (_presetListScrollViewer is null || _presetListScrollModeBeforeDrag is not null)
        {
            return;
        }

        _presetListScrollModeBeforeDrag = _presetListScrollViewer.VerticalScrollMode;
        _presetListScrollViewer.VerticalScrollMode = ScrollMode.Disabled;
    }

    private void RestorePresetListScroll()
    {
        if (_presetListScrollViewer is null || _presetListScrollModeBeforeDrag is null)
        {
            return;
        }

        _presetListScrollViewer.VerticalScrollMode = _presetListScrollModeBeforeDrag.Value;
        _presetListScrollModeBeforeDrag = null;
    }

    /// <summary>
    /// Walks from the pressed element up the visual tree. Any checkbox, or any visible text box
    /// such as the rename box, counts as interactive and blocks a drag from starting.
    /// </summary>
    private static bool IsPresetInteractiveControl(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is CheckBox)
            {
                return true;
            }

            if (source is TextBox editBox && editBox.Visibility == Visibility.Visible)
            {
                return true;
            }

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    /// <summary>
    /// Stores the slot and places the line at slot × row height minus the scroll offset. It is
    /// moved up one pixel so the two-pixel line straddles the row boundary. Example: slot 3 with
    /// offset 10 gives top 71 and a top margin of 70.
    /// </summary>
    private void UpdatePresetDropIndicator(int dropIndex)
    {
        _presetDropTargetIndex = dropIndex;
        if (!TryGetPresetDropIndicatorTop(dropIndex, out var top))
        {
            HidePresetDropIndicator();
            return;
        }

        _presetDropIndicator!.Margin = new Thickness(4, top - 1, 4, 0);
        _presetDropIndicator.Visibility = Visibility.Visible;
    }

    private void HidePresetDropIndicator()
    {
        if (_presetDropIndicator is not null)
        {
            _presetDropIndicator.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Finds the ScrollViewer inside the ListView template once and caches it. If none is found
    /// yet, the next call searches again.
    /// </summary>
    private void EnsurePresetListScrollViewer()
    {
        if (_presetListScrollViewer is not null)
        {
            return;
        }

        _presetListScrollViewer = FindDescendant<ScrollViewer>(_presetListView);
    }

    private double GetPresetListVerticalOffset()
    {
        EnsurePresetListScrollViewer();
        return _presetListScrollViewer?.VerticalOffset ?? 0;
    }

    /// <summary>
    /// Maps a y position in the list view to an insertion slot. Content y adds the scroll offset,
    /// and the row under it is y / 27. The upper half of a row means before it, the lower half
    /// after it. Example: y 40 gives row 1, midpoint 40.5, so slot 1; y 41 gives slot 2. Negative y
    /// gives 0, and anything past the last row gives Count.
    /// </summary>
    private int GetPresetDropIndexFromY(double viewportY)
    {
        if (_presetItems.Count == 0)
        {
            return 0;
        }

        var contentY = viewportY + GetPresetListVerticalOffset();
        if (contentY < 0)
        {
            return 0;
        }

        var index = (int)(contentY / TableBodyRowHeight);
        if (index >= _presetItems.Count)
        {
            return _presetItems.Count;
        }

        var midpoint = index * TableBodyRowHeight + TableBodyRowHeight / 2;
        return contentY < midpoint ? index : index + 1;
    }

    /// <summary>
    /// With no items only slot 0 has a position, at 0. Otherwise the slot is clamped to 0..Count
    /// before it is converted.
    /// </summary>
    private bool TryGetPresetDropIndicatorTop(int dropIndex, out double top)
    {
        top = 0;
        if (_presetItems.Count == 0)
        {
            return dropIndex == 0;
        }

        dropIndex = Math.Clamp(dropIndex, 0, _presetItems.Count);
        top = dropIndex * TableBodyRowHeight - GetPresetListVerticalOffset();
        return true;
    }

    /// <summary>
    /// Removes the item, then reinserts it. A slot after the source shifts down by one because the
    /// removal closed the gap. Example with five items: moving index 1 to slot 4 removes it and the
    /// slot becomes 3, so it lands before the item that was at index 4. The library order is then
    /// synced and the moved preset reselected.
    /// </summary>
    private void MovePresetToDropIndex(int sourceIndex, int dropIndex)
    {
        if (sourceIndex < 0 || sourceIndex >= _presetItems.Count)
        {
            return;
        }

        dropIndex = Math.Clamp(dropIndex, 0, _presetItems.Count);
        var item = _presetItems[sourceIndex];
        _presetItems.RemoveAt(sourceIndex);

        if (dropIndex > sourceIndex)
        {
            dropIndex--;
        }

        dropIndex = Math.Clamp(dropIndex, 0, _presetItems.Count);
        _presetItems.Insert(dropIndex, item);

        // The reordered library is not written here; the changed order snapshot makes the move
        // count as unsaved.
        ApplyPresetOrderFromItems();
        MarkUnsaved();
        _presetListView.SelectedItem = item;
        SelectPreset(item);
    }

    /// <summary>
    /// Resolves _activePresetId against the list items. It returns null, or -1 in
    /// GetSelectedPresetIndex, when the id is blank or no longer listed.
    /// </summary>
    private PresetListItem? GetSelectedPresetItem()
    {
        if (string.IsNullOrWhiteSpace(_activePresetId))
        {
            return null;
        }

        return _presetItems.FirstOrDefault(item => string.Equals(item.Preset.Id, _activePresetId, StringComparison.OrdinalIgnoreCase));
    }

    private int GetSelectedPresetIndex()
    {
        if (string.IsNullOrWhiteSpace(_activePresetId))
        {
            return -1;
        }

        for (var i = 0; i < _presetItems.Count; i++)
        {
            if (string.Equals(_presetItems[i].Preset.Id, _activePresetId, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Cancels any inline rename first. With loadPreset false, or during a refresh, only the active
    /// id changes. Reselecting the preset that is already loaded does nothing. Otherwise a dirty
    /// grid is written to the preset it came from before the new preset loads.
    /// </summary>
    private void SelectPreset(PresetListItem item, bool loadPreset = true)
    {
        CancelInlinePresetRename();
        var identityChanged =
            !string.Equals(_activePresetId, item.Preset.Id, StringComparison.OrdinalIgnoreCase);
        _activePresetId = item.Preset.Id;
        if (!loadPreset || _isRefreshingPresets)
        {
            return;
        }

        if (!identityChanged &&
            string.Equals(_loadedEditorPresetId, item.Preset.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CommitEditorGridToActivePresetInMemory();
        LoadSelectedPreset();
    }

    /// <summary>
    /// Writes the grid back to the preset it was loaded from, not the active one, and saves the
    /// whole library. It is skipped when the grid matches its load snapshot or no preset is loaded.
    /// The snapshot is not retaken here, so the page stays dirty until a load or save rebinds it.
    /// </summary>
    private void CommitEditorGridToActivePresetInMemory()
    {
        if (!IsGridDirty() || string.IsNullOrWhiteSpace(_loadedEditorPresetId))
        {
            return;
        }

        var preset = _presetLibrary.Presets.FirstOrDefault(p =>
            string.Equals(p.Id, _loadedEditorPresetId, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
        {
            return;
        }

        preset.Messages = BuildMessagesFromGrid();
        preset.UpdatedUtc = DateTimeOffset.UtcNow.ToString("O");
        _presetService.Save(_presetLibrary);
    }

    /// <summary>
    /// Row order is layer, then first direction, then second direction. The grid layout, snapshot
    /// format and preset list height all depend on this order and count.
    /// </summary>
    private void BuildGridRows()
    {
        _rows.Clear();

        foreach (var layerKey in LayerKeys)
        {
            foreach (var category in DirectionKeys)
            {
                foreach (var direction in DirectionKeys)
                {
                    _rows.Add(new ChatGridRow
                    {
                        LayerKey = layerKey,
                        CategoryKey = category,
                        DirectionKey = direction,
                        Menu = layerKey == "Normal" ? "Primary" : "Secondary",
                        Category = category,
                        Direction = direction
                    });
                }
            }
        }
    }

    /// <summary>
    /// Double-tapping a name starts an inline rename for that row. The edit box is found through
    /// the row's ListViewItem template root.
    /// </summary>
    private void PresetName_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is not TextBlock nameBlock ||
            nameBlock.Tag is not PresetListItem item)
        {
            return;
        }

        if (FindAncestor<ListViewItem>(nameBlock)?.ContentTemplateRoot is not Grid row ||
            !TryGetPresetRowControls(row, out _, out _, out var editBox))
        {
            return;
        }

        BeginInlinePresetRename(item, nameBlock, editBox);
        e.Handled = true;
    }

    /// <summary>
    /// Protected presets get a notice instead of an editor, and a rename in another row is
    /// cancelled first. The original name is stored for Escape or a failed commit. Message boxes
    /// leave the tab order, and the whole name is selected for replacement.
    /// </summary>
    private void BeginInlinePresetRename(
        PresetListItem item,
        TextBlock nameBlock,
        TextBox nameEditBox)
    {
        if (IsProtectedPresetName(item.Preset.Name))
        {
            _ = WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "This preset cannot be renamed.",
                "Custom Quick Chats");
            return;
        }

        if (_activeInlineRename is not null && !ReferenceEquals(_activeInlineRename.EditBox, nameEditBox))
        {
            CancelInlinePresetRename();
        }

        nameBlock.Visibility = Visibility.Collapsed;
        nameEditBox.Visibility = Visibility.Visible;
        nameEditBox.Text = item.Preset.Name;
        nameEditBox.Tag = item;
        _activeInlineRename = new PresetInlineRenameState(nameEditBox, nameBlock, item.Preset.Name);
        SetMessageFieldsTabStop(false);
        nameEditBox.Focus(FocusState.Programmatic);
        nameEditBox.Select(0, nameEditBox.Text.Length);
    }

    private void SetMessageFieldsTabStop(bool isTabStop)
    {
        foreach (var row in _rows)
        {
            if (row.MessageBox is not null)
            {
                row.MessageBox.IsTabStop = isTabStop;
            }
        }
    }

    /// <summary>
    /// Enter commits and Escape cancels. Back and Delete are marked handled so they do not bubble
    /// up to PresetList_KeyDown, where those keys map to deleting the preset.
    /// </summary>
    private async void PresetNameEdit_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (sender is not TextBox editBox)
        {
            return;
        }

        switch (e.Key)
        {
            case Windows.System.VirtualKey.Enter:
                e.Handled = true;
                await CommitInlinePresetRenameAsync(editBox);
                break;
            case Windows.System.VirtualKey.Escape:
                e.Handled = true;
                EndInlinePresetRename(editBox, cancel: true);
                break;
            case Windows.System.VirtualKey.Back:
            case Windows.System.VirtualKey.Delete:
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// True while a rename state exists. It is also true when focus sits on a visible text box
    /// named PresetNameEditBox, which covers a focused edit box with no recorded state.
    /// </summary>
    private bool IsPresetRenameEditing()
    {
        if (_activeInlineRename is not null)
        {
            return true;
        }

        return FocusManager.GetFocusedElement(XamlRoot) is TextBox focused &&
               focused.Visibility == Visibility.Visible &&
               string.Equals(focused.Name, "PresetNameEditBox", StringComparison.Ordinal);
    }

    /// <summary>
    /// Leaving the edit box commits the rename. It does not when a commit is already awaiting, when
    /// the box is not the one being renamed, or when the box is already hidden.
    /// </summary>
    private async void PresetNameEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_isCommittingInlineRename ||
            _activeInlineRename is null ||
            sender is not TextBox editBox ||
            !ReferenceEquals(_activeInlineRename.EditBox, editBox) ||
            editBox.Visibility != Visibility.Visible)
        {
            return;
        }

        await CommitInlinePresetRenameAsync(editBox);
    }

    private void CancelInlinePresetRename()
    {
        if (_activeInlineRename is null)
        {
            return;
        }

        EndInlinePresetRename(_activeInlineRename.EditBox, cancel: true);
    }

    /// <summary>
    /// Clears the state before touching any controls, so re-entrant calls return early. Cancel
    /// restores the original name; success shows the item's updated name. Either way the edit box
    /// hides, message boxes rejoin the tab order and focus returns to the list.
    /// </summary>
    private void EndInlinePresetRename(TextBox editBox, bool cancel)
    {
        if (_activeInlineRename is null || !ReferenceEquals(_activeInlineRename.EditBox, editBox))
        {
            return;
        }

        var state = _activeInlineRename;
        _activeInlineRename = null;

        if (editBox.Tag is PresetListItem item)
        {
            state.NameBlock.Text = cancel ? state.OriginalName : item.Preset.Name;
            ToolTipService.SetToolTip(state.NameBlock, state.NameBlock.Text);
        }
        else if (cancel)
        {
            state.NameBlock.Text = state.OriginalName;
            ToolTipService.SetToolTip(state.NameBlock, state.NameBlock.Text);
        }

        state.NameBlock.Visibility = Visibility.Visible;
        editBox.Visibility = Visibility.Collapsed;
        SetMessageFieldsTabStop(true);
        RestorePresetListFocusAfterRename();
    }

    /// <summary>
    /// Clears any text selection left in the message boxes. It queues focus on the list so the
    /// focus change runs after the current key or focus event finishes.
    /// </summary>
    private void RestorePresetListFocusAfterRename()
    {
        foreach (var row in _rows)
        {
            if (row.MessageBox is not null)
            {
                row.MessageBox.SelectionLength = 0;
            }
        }

        DispatcherQueue.TryEnqueue(() => _presetListView.Focus(FocusState.Programmatic));
    }

    /// <summary>
    /// Trims the text first. An unchanged name ends as a cancel without saving. A rejected name
    /// (blank, protected or duplicate) reverts the displayed name, and an accepted one keeps it.
    /// The flag stops the LostFocus handler from re-entering while dialogs are awaited.
    /// </summary>
    private async Task CommitInlinePresetRenameAsync(TextBox editBox)
    {
        if (_isCommittingInlineRename ||
            editBox.Visibility != Visibility.Visible ||
            editBox.Tag is not PresetListItem item)
        {
            return;
        }

        _isCommittingInlineRename = true;
        try
        {
            var newName = (editBox.Text ?? string.Empty).Trim();
            var originalName = _activeInlineRename?.OriginalName ?? item.Preset.Name;
            if (string.Equals(newName, originalName, StringComparison.Ordinal))
            {
                EndInlinePresetRename(editBox, cancel: true);
                return;
            }

            var applied = await TryApplyPresetRenameAsync(item.Preset, newName);
            if (applied)
            {
                EndInlinePresetRename(editBox, cancel: false);
            }
            else
            {
                EndInlinePresetRename(editBox, cancel: true);
            }
        }
        finally
        {
            _isCommittingInlineRename = false;
        }
    }

    /// <summary>
    /// Rejects blank names silently, and protected or duplicate names with a message; duplicates
    /// are checked case-insensitively, excluding this preset. On success it renames the preset and
    /// stamps UpdatedUtc in round-trip format. If this is the current preset, the stored current
    /// name in settings is updated too. It then saves library and settings and reloads the
    /// coordinator.
    /// </summary>
    private async Task<bool> TryApplyPresetRenameAsync(QuickChatPreset preset, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName))
        {
            return false;
        }

        if (IsProtectedPresetName(preset.Name))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "This preset cannot be renamed.",
                "Custom Quick Chats");
            return false;
        }

        var duplicate = _presetLibrary.Presets.Any(p =>
            !string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(p.Name, newName, StringComparison.OrdinalIgnoreCase));
        if (duplicate)
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "A preset with this name already exists.",
                "Custom Quick Chats");
            return false;
        }

        preset.Name = newName;
        preset.UpdatedUtc = DateTimeOffset.UtcNow.ToString("O");

        // Settings are freshly loaded from storage rather than taken from _settings; only the
        // current preset name is changed before they are written back.
        var settings = _settingsService.LoadOrCreate();
        if (string.Equals(settings.CurrentQuickChatPresetId, preset.Id, StringComparison.OrdinalIgnoreCase))
        {
            settings.CurrentQuickChatPresetName = newName;
        }

        _presetService.Save(_presetLibrary);
        _settingsService.Save(settings);
        _coordinator.ReloadSettings();
        return true;
    }

    /// <summary>
    /// Toggling Enabled saves the library immediately and reloads the coordinator, regardless of
    /// the Save button. A value equal to the stored one is ignored.
    /// </summary>
    private void PresetEnabledCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isRefreshingPresets ||
            sender is not CheckBox checkBox ||
            checkBox.Tag is not PresetListItem item)
        {
            return;
        }

        var isChecked = checkBox.IsChecked ?? false;
        if (item.Preset.Enabled == isChecked)
        {
            return;
        }

        item.Preset.Enabled = isChecked;
        _presetService.Save(_presetLibrary);
        _coordinator.ReloadSettings();

        if (FindAncestor<ListViewItem>(checkBox)?.ContentTemplateRoot is Grid row &&
            TryGetPresetRowControls(row, out _, out var nameBlock, out _))
        {
            nameBlock.Opacity = isChecked ? 1 : 0.55;
        }
    }

    /// <summary>
    /// Builds two menus. One is for empty list space (create and paste); the other is for a preset
    /// and has every command. The Paste items of both are kept in fields so
    /// UpdatePresetContextMenuState can enable them only while the clipboard holds a preset.
    /// </summary>
    private void BuildPresetContextFlyout()
    {
        var newPresetItem = new MenuFlyoutItem { Text = "Create New Preset" };
        newPresetItem.Click += async (_, _) => await AddPresetAsync();

        _presetEmptyContextFlyout = new MenuFlyout();
        _presetEmptyPasteItem = new MenuFlyoutItem { Text = "Paste" };
        _presetEmptyPasteItem.Click += async (_, _) => await PastePresetAsync();
        _presetEmptyPasteItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.V,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        });
        _presetEmptyContextFlyout.Items.Add(newPresetItem);
        _presetEmptyContextFlyout.Items.Add(new MenuFlyoutSeparator());
        _presetEmptyContextFlyout.Items.Add(_presetEmptyPasteItem);

        _presetContextFlyout = new MenuFlyout();

        var newPresetItemClone = new MenuFlyoutItem { Text = "Create New Preset" };
        newPresetItemClone.Click += async (_, _) => await AddPresetAsync();

        var saveAsNewItem = new MenuFlyoutItem { Text = "Save as New Preset" };
        saveAsNewItem.Click += async (_, _) => await SaveAsNewPresetAsync();

        var cutItem = new MenuFlyoutItem { Text = "Cut" };
        cutItem.Click += async (_, _) => await CutSelectedPresetAsync();
        cutItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.X,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        });

        var copyItem = new MenuFlyoutItem { Text = "Copy" };
        copyItem.Click += (_, _) => CopySelectedPresetToClipboard(isCut: false);
        copyItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.C,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        });

        _presetPasteItem = new MenuFlyoutItem { Text = "Paste" };
        _presetPasteItem.Click += async (_, _) => await PastePresetAsync();
        _presetPasteItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.V,
            Modifiers = Windows.System.VirtualKeyModifiers.Control
        });

        var renameItem = new MenuFlyoutItem { Text = "Rename" };
        renameItem.Click += async (_, _) => await RenameSelectedPresetAsync();
        renameItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.F2
        });

        var deleteItem = new MenuFlyoutItem { Text = "Delete" };
        deleteItem.Click += async (_, _) => await DeletePresetAsync();
        deleteItem.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.Delete
        });

        _presetContextFlyout.Items.Add(newPresetItemClone);
        _presetContextFlyout.Items.Add(saveAsNewItem);
        _presetContextFlyout.Items.Add(new MenuFlyoutSeparator());
        _presetContextFlyout.Items.Add(cutItem);
        _presetContextFlyout.Items.Add(copyItem);
        _presetContextFlyout.Items.Add(_presetPasteItem);
        _presetContextFlyout.Items.Add(new MenuFlyoutSeparator());
        _presetContextFlyout.Items.Add(renameItem);
        _presetContextFlyout.Items.Add(deleteItem);

        UpdatePresetContextMenuState();
    }

    /// <summary>
    /// On a preset row, selects the row, calls SelectPreset without a load and opens the full menu
    /// at the pointer. Anywhere else it opens the empty-area menu. Paste enabling is refreshed
    /// before either menu opens.
    /// </summary>
    private void PresetList_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        var container = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
        var item = container?.Content as PresetListItem;
        if (item is not null)
        {
            _presetListView.SelectedItem = item;
            SelectPreset(item, loadPreset: false);
            UpdatePresetContextMenuState();
            _presetContextFlyout!.ShowAt(container!, e.GetPosition(container!));
            e.Handled = true;
            return;
        }

        UpdatePresetContextMenuState();
        _presetEmptyContextFlyout!.ShowAt(_presetListView, e.GetPosition(_presetListView));
        e.Handled = true;
    }

    /// <summary>
    /// Ctrl+C, Ctrl+V and Ctrl+X are checked first. Delete or Backspace deletes the active preset
    /// unless a rename is in progress. F2 renames, and Escape only cancels a drag.
    /// </summary>
    private async void PresetList_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (IsCtrlDown())
        {
            switch (e.Key)
            {
                case Windows.System.VirtualKey.C:
                    CopySelectedPresetToClipboard(isCut: false);
                    e.Handled = true;
                    return;
                case Windows.System.VirtualKey.V:
                    await PastePresetAsync();
                    e.Handled = true;
                    return;
                case Windows.System.VirtualKey.X:
                    await CutSelectedPresetAsync();
                    e.Handled = true;
                    return;
            }
        }

        switch (e.Key)
        {
            case Windows.System.VirtualKey.Delete:
            case Windows.System.VirtualKey.Back:
                if (IsPresetRenameEditing())
                {
                    return;
                }

                await DeletePresetAsync();
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.F2:
                await RenameSelectedPresetAsync();
                e.Handled = true;
                break;
            case Windows.System.VirtualKey.Escape:
                if (_isPresetDragPending || _isPresetReordering)
                {
                    CancelPresetReorder();
                    e.Handled = true;
                }

                break;
        }
    }

    /// <summary>
    /// Reads the Ctrl key's state on the current thread when the key event is handled.
    /// </summary>
    private static bool IsCtrlDown()
        => InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);

    /// <summary>
    /// Walks up the visual tree, starting with the element itself, to the nearest element of type
    /// T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T typed)
            {
                return typed;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }

    /// <summary>
    /// Depth-first, pre-order search that returns the root itself if it matches.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject? root) where T : DependencyObject
    {
        if (root is null)
        {
            return null;
        }

        if (root is T typed)
        {
            return typed;
        }

        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            var match = FindDescendant<T>(child);
            if (match is not null)
            {
                return match;
            }
        }

        return null;
    }

    private void UpdatePresetContextMenuState()
    {
        var hasClipboard = _presetClipboard is not null;
        if (_presetPasteItem is not null)
        {
            _presetPasteItem.IsEnabled = hasClipboard;
        }

        if (_presetEmptyPasteItem is not null)
        {
            _presetEmptyPasteItem.IsEnabled = hasClipboard;
        }
    }

    /// <summary>
    /// Prefers the listed active item and falls back to looking up the same id in the library.
    /// </summary>
    private QuickChatPreset? GetSelectedPresetForContext()
        => GetSelectedPresetItem()?.Preset ?? GetActivePreset();

    /// <summary>
    /// Stores a cloned snapshot, so later edits to the source do not change what is pasted. Cutting
    /// a protected preset is refused. A cut preset stays in place until a paste removes it.
    /// </summary>
    private void CopySelectedPresetToClipboard(bool isCut)
    {
        var preset = GetSelectedPresetForContext();
        if (preset is null)
        {
            return;
        }

        if (isCut && IsProtectedPresetName(preset.Name))
        {
            _ = WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "This preset cannot be cut.",
                "Custom Quick Chats");
            return;
        }

        _presetClipboard = new PresetClipboardState(ClonePresetSnapshot(preset), isCut);
        UpdatePresetContextMenuState();
    }

    private async Task CutSelectedPresetAsync()
    {
        CopySelectedPresetToClipboard(isCut: true);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Suggests a free name based on the clipboard preset's name and rejects a name already in use.
    /// It saves pending grid edits, then inserts the new preset right after the active one, or at
    /// the end. For a cut, the original is then removed by id and the clipboard cleared, so a cut
    /// pastes only once. Finally the list is rebuilt and the new preset loaded.
    /// </summary>
    private async Task PastePresetAsync()
    {
        if (_presetClipboard is null)
        {
            return;
        }

        var baseName = GetUniquePresetName(_presetClipboard.Preset.Name);
        var name = await WinUiDialogHelper.PromptTextAsync(
            XamlRoot,
            "Paste Preset",
            "Paste",
            "Cancel",
            baseName,
            "Preset name");

        if (name is null)
        {
            return;
        }

        if (_presetLibrary.Presets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "A preset with this name already exists.",
                "Custom Quick Chats");
            return;
        }

        CommitEditorGridToActivePresetInMemory();
        var preset = _presetService.CreatePreset(name, _presetClipboard.Preset.Messages);
        preset.Enabled = _presetClipboard.Preset.Enabled;

        var selectedIndex = GetSelectedPresetIndex();
        // Uses a list index as a library index, which relies on both sharing one order. Example:
        // active item at list index 2 gives insertion at library index 3.
        var insertIndex = selectedIndex >= 0 ? selectedIndex + 1 : _presetItems.Count;
        insertIndex = Math.Clamp(insertIndex, 0, _presetLibrary.Presets.Count);
        _presetLibrary.Presets.Insert(insertIndex, preset);

        if (_presetClipboard.IsCut)
        {
            _presetLibrary.Presets.RemoveAll(p =>
                string.Equals(p.Id, _presetClipboard.Preset.Id, StringComparison.OrdinalIgnoreCase));
            _presetClipboard = null;
            UpdatePresetContextMenuState();
        }

        _presetService.Save(_presetLibrary);
        _activePresetId = preset.Id;
        RefreshPresetList(preset.Id);
        LoadSelectedPreset();
        CaptureLoadedPresetOrderSnapshot();
    }

    /// <summary>
    /// Works only when the active item's container is realized; otherwise it shows the select-first
    /// message.
    /// </summary>
    private async Task RenameSelectedPresetAsync()
    {
        var item = GetSelectedPresetItem();
        if (item is null)
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Select a preset first.",
                "Custom Quick Chats");
            return;
        }

        if (_presetListView.ContainerFromItem(item) is not ListViewItem container ||
            container.ContentTemplateRoot is not Grid row ||
            !TryGetPresetRowControls(row, out _, out var nameBlock, out var nameEditBox))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Select a preset first.",
                "Custom Quick Chats");
            return;
        }

        BeginInlinePresetRename(item, nameBlock, nameEditBox);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Blank input becomes "New Preset". If that name is taken, it tries "Name (2)" through "Name
    /// (999)" case-insensitively, then falls back to six hex characters from a new GUID. Example:
    /// with "Alpha" and "Alpha (2)" taken, it returns "Alpha (3)".
    /// </summary>
    private string GetUniquePresetName(string? baseName)
    {
        var trimmed = (baseName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            trimmed = "New Preset";
        }

        if (!_presetLibrary.Presets.Any(p => string.Equals(p.Name, trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return trimmed;
        }

        for (var suffix = 2; suffix < 1000; suffix++)
        {
            var candidate = $"{trimmed} ({suffix})";
            if (!_presetLibrary.Presets.Any(p => string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return candidate;
            }
        }

        return $"{trimmed} {Guid.NewGuid().ToString("N")[..6]}";
    }

    /// <summary>
    /// Keeps the source id and creation time; a cut paste uses the id to find and remove the
    /// original. UpdatedUtc is stamped now, and the messages are a normalized clone.
    /// </summary>
    private static QuickChatPreset ClonePresetSnapshot(QuickChatPreset source) => new()
    {
        Id = source.Id,
        Name = source.Name,
        Enabled = source.Enabled,
        CreatedUtc = source.CreatedUtc,
        UpdatedUtc = DateTimeOffset.UtcNow.ToString("O"),
        Messages = QuickChatPresetService.CloneAndNormalizeMessages(source.Messages)
    };

    /// <summary>
    /// Wrapper that gives each preset its own list item object. IndexOf, ContainerFromItem and
    /// SelectedItem then match items by reference.
    /// </summary>
    private sealed class PresetListItem
    {
        public PresetListItem(QuickChatPreset preset)
        {
            Preset = preset;
        }

        public QuickChatPreset Preset { get; }
    }

    private sealed class PresetClipboardState
    {
        public PresetClipboardState(QuickChatPreset preset, bool isCut)
        {
            Preset = preset;
            IsCut = isCut;
        }

        public QuickChatPreset Preset { get; }
        public bool IsCut { get; }
    }

    private sealed class PresetInlineRenameState
    {
        public PresetInlineRenameState(TextBox editBox, TextBlock nameBlock, string originalName)
        {
            EditBox = editBox;
            NameBlock = nameBlock;
            OriginalName = originalName;
        }

        public TextBox EditBox { get; }
        public TextBlock NameBlock { get; }
        public string OriginalName { get; }
    }

    /// <summary>
    /// Cancels any drag and rename first. With selection events suppressed, it reloads the library
    /// from the preset service, rebuilds the items, resolves the active id and selects it by index
    /// (-1 when the list is empty). It does not load the grid; callers follow with
    /// LoadSelectedPreset.
    /// </summary>
    private void RefreshPresetList(string? selectPresetId = null)
    {
        CancelPresetReorder();
        CancelInlinePresetRename();
        _isRefreshingPresets = true;
        try
        {
            _presetItems.Clear();
            // Replaces _presetLibrary with the stored library, so in-memory library changes that
            // were not saved are not carried over.
            _presetLibrary = _presetService.LoadOrCreate(_settings.Messages);

            foreach (var preset in _presetLibrary.Presets)
            {
                _presetItems.Add(new PresetListItem(preset));
            }

            _activePresetId = ResolvePresetSelectionId(selectPresetId);
            var selectedIndex = -1;
            if (!string.IsNullOrWhiteSpace(_activePresetId))
            {
                for (var i = 0; i < _presetItems.Count; i++)
                {
                    if (string.Equals(_presetItems[i].Preset.Id, _activePresetId, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            _presetListView.SelectedIndex = selectedIndex;
        }
        finally
        {
            _isRefreshingPresets = false;
        }
    }

    /// <summary>
    /// Rewrites the library's preset list in the list view's order. The flag rejects nested calls
    /// and blocks row presses while the rewrite runs.
    /// </summary>
    private void ApplyPresetOrderFromItems()
    {
        if (_isSyncingPresetOrder)
        {
            return;
        }

        _isSyncingPresetOrder = true;
        try
        {
            var orderedPresets = _presetItems.Select(item => item.Preset).ToList();
            _presetLibrary.Presets.Clear();
            _presetLibrary.Presets.AddRange(orderedPresets);
        }
        finally
        {
            _isSyncingPresetOrder = false;
        }
    }

    /// <summary>
    /// Moves the active item one step in the given direction within bounds. It syncs the library
    /// order without loading the preset.
    /// </summary>
    private void MoveSelectedPreset(int direction)
    {
        var item = GetSelectedPresetItem();
        if (item is null)
        {
            return;
        }

        var index = _presetItems.IndexOf(item);
        var newIndex = index + direction;
        if (index < 0 || newIndex < 0 || newIndex >= _presetItems.Count)
        {
            return;
        }

        var movingItem = _presetItems[index];
        _presetItems.RemoveAt(index);
        _presetItems.Insert(newIndex, movingItem);

        ApplyPresetOrderFromItems();
        MarkUnsaved();
        _presetListView.SelectedItem = movingItem;
        SelectPreset(movingItem, loadPreset: false);
    }

    /// <summary>
    /// Loads the active preset's normalized messages into the grid and rebinds the snapshots. It
    /// does nothing during refreshes, for an unknown id, or when that preset is already the loaded
    /// one, so unsaved edits to it survive reselection.
    /// </summary>
    private void LoadSelectedPreset()
    {
        if (_isRefreshingPresets)
        {
            return;
        }

        var preset = _presetLibrary.Presets.FirstOrDefault(p =>
            string.Equals(p.Id, _activePresetId, StringComparison.OrdinalIgnoreCase));

        if (preset is null)
        {
            return;
        }

        if (string.Equals(_loadedEditorPresetId, preset.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var messages = QuickChatPresetService.CloneAndNormalizeMessages(preset.Messages);
        ApplyMessagesToGrid(messages);
        BindEditorToPreset(preset.Id);
    }

    /// <summary>
    /// Makes the preset current in stored settings and copies its messages into settings.Messages;
    /// they are a normalized clone unless the caller supplies them. It then reloads the
    /// coordinator.
    /// </summary>
    private void ApplyActivePresetToRuntime(QuickChatPreset preset, Dictionary<string, Dictionary<string, Dictionary<string, string>>>? messages = null)
    {
        var runtimeMessages = messages ?? QuickChatPresetService.CloneAndNormalizeMessages(preset.Messages);
        var settings = _settingsService.LoadOrCreate();
        settings.CurrentQuickChatPresetId = preset.Id;
        settings.CurrentQuickChatPresetName = preset.Name;
        settings.Messages = runtimeMessages;
        _settingsService.Save(settings);
        _coordinator.ReloadSettings();
    }

    /// <summary>
    /// Sets every row from the nested dictionary of layer, then first direction, then second
    /// direction. A missing key at any level yields an empty message. TextBoxes are written only
    /// when their text differs, and the guard flag keeps their TextChanged handlers quiet.
    /// </summary>
    private void ApplyMessagesToGrid(Dictionary<string, Dictionary<string, Dictionary<string, string>>> messages)
    {
        _isApplyingGridMessages = true;
        try
        {
            foreach (var row in _rows)
            {
                var value = string.Empty;
                if (messages.TryGetValue(row.LayerKey, out var layerMessages) &&
                    layerMessages.TryGetValue(row.CategoryKey, out var categoryMessages) &&
                    categoryMessages.TryGetValue(row.DirectionKey, out var message))
                {
                    value = message;
                }

                row.Message = value;
                if (row.MessageBox is not null && row.MessageBox.Text != value)
                {
                    row.MessageBox.Text = value;
                }
            }
        }
        finally
        {
            _isApplyingGridMessages = false;
        }
    }

    /// <summary>
    /// Starts from the default message set, so any key without a grid row keeps its default value.
    /// It then overwrites each row's entry, with null stored as empty, and returns a normalized
    /// clone. New inner dictionaries are case-insensitive.
    /// </summary>
    private Dictionary<string, Dictionary<string, Dictionary<string, string>>> BuildMessagesFromGrid()
    {
        var messages = DefaultMessages.Create();

        foreach (var row in _rows)
        {
            if (!messages.TryGetValue(row.LayerKey, out var layerMessages))
            {
                layerMessages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                messages[row.LayerKey] = layerMessages;
            }

            if (!layerMessages.TryGetValue(row.CategoryKey, out var categoryMessages))
            {
                categoryMessages = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                layerMessages[row.CategoryKey] = categoryMessages;
            }

            categoryMessages[row.DirectionKey] = row.Message ?? string.Empty;
        }

        return QuickChatPresetService.CloneAndNormalizeMessages(messages);
    }

    /// <summary>
    /// Writes the grid into the active preset and saves the whole library, including the current
    /// order. It then makes that preset current in settings and reloads the coordinator. Both
    /// snapshots are retaken, which clears unsaved state, before the confirmation appears.
    /// </summary>
    private async Task SaveAsync()
    {
        var preset = GetActivePreset();
        if (preset is null)
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "No preset is loaded. Select a preset first.",
                "Custom Quick Chats");
            return;
        }

        var messages = BuildMessagesFromGrid();

        // Preset and settings each get their own normalized clone, so they do not share dictionary
        // instances.
        preset.Messages = QuickChatPresetService.CloneAndNormalizeMessages(messages);
        preset.UpdatedUtc = DateTimeOffset.UtcNow.ToString("O");
        _presetService.Save(_presetLibrary);

        var settings = _settingsService.LoadOrCreate();
        settings.Messages = QuickChatPresetService.CloneAndNormalizeMessages(messages);
        settings.CurrentQuickChatPresetId = preset.Id;
        settings.CurrentQuickChatPresetName = preset.Name;
        _settingsService.Save(settings);
        _coordinator.ReloadSettings();
        CaptureLoadedPresetOrderSnapshot();
        BindEditorToPreset(preset.Id);

        await WinUiPageHelper.ShowMessageAsync(
            XamlRoot,
            "Quick chats saved and applied.",
            "Custom Quick Chats");
    }

    /// <summary>
    /// Prompts for a unique name and builds a blank message set in the defaults' shape. It saves
    /// pending grid edits to the previously loaded preset, then appends and saves the new preset,
    /// shows it in the grid and list, and makes it current at runtime. The grid is filled before
    /// binding so the new snapshot matches it.
    /// </summary>
    private async Task AddPresetAsync()
    {
        var name = await WinUiDialogHelper.PromptTextAsync(
            XamlRoot,
            "Add New Preset",
            "Add",
            "Cancel",
            "New Blank Preset",
            "Preset name");

        if (name is null)
        {
            return;
        }

        if (_presetLibrary.Presets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "A preset with this name already exists.",
                "Custom Quick Chats");
            return;
        }

        var messages = DefaultMessages.Create();
        // Every message is blanked but every key is kept, so the new preset has the full layer and
        // direction structure.
        foreach (var layer in messages.Values)
        {
            foreach (var category in layer.Values)
            {
                foreach (var key in category.Keys.ToList())
                {
                    category[key] = string.Empty;
                }
            }
        }

        CommitEditorGridToActivePresetInMemory();
        var preset = _presetService.CreatePreset(name, messages);
        _presetLibrary.Presets.Add(preset);
        _presetService.Save(_presetLibrary);

        ApplyMessagesToGrid(messages);
        InsertPresetListItem(preset, select: true);
        ApplyActivePresetToRuntime(preset, messages);
        BindEditorToPreset(preset.Id);
        CaptureLoadedPresetOrderSnapshot();
    }

    /// <summary>
    /// Works like AddPresetAsync but seeds the new preset from the grid's current text. The preset
    /// the grid came from keeps its stored messages.
    /// </summary>
    private async Task SaveAsNewPresetAsync()
    {
        var name = await WinUiDialogHelper.PromptTextAsync(
            XamlRoot,
            "Save Grid as Preset",
            "Save",
            "Cancel",
            "My Quick Chats",
            "Preset name");

        if (name is null)
        {
            return;
        }

        if (_presetLibrary.Presets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "A preset with this name already exists.",
                "Custom Quick Chats");
            return;
        }

        var messages = BuildMessagesFromGrid();

        var preset = _presetService.CreatePreset(name, messages);
        _presetLibrary.Presets.Add(preset);
        _presetService.Save(_presetLibrary);

        InsertPresetListItem(preset, select: true);
        ApplyActivePresetToRuntime(preset, messages);
        BindEditorToPreset(preset.Id);
        CaptureLoadedPresetOrderSnapshot();

        await WinUiPageHelper.ShowMessageAsync(
            XamlRoot,
            $"Saved editor grid as preset:\n\n{preset.Name}",
            "Custom Quick Chats");
    }

    /// <summary>
    /// Refuses when nothing is active or the preset is protected, and asks for confirmation. It
    /// then removes the preset by id, saves, selects the first remaining preset if any, and loads
    /// it.
    /// </summary>
    private async Task DeletePresetAsync()
    {
        var preset = GetActivePreset();
        if (preset is null)
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "Select a preset first.",
                "Custom Quick Chats");
            return;
        }

        if (IsProtectedPresetName(preset.Name))
        {
            await WinUiPageHelper.ShowMessageAsync(
                XamlRoot,
                "This preset cannot be deleted.",
                "Custom Quick Chats");
            return;
        }

        var confirmed = await WinUiPageHelper.ConfirmAsync(
            XamlRoot,
            "Delete Preset",
            $"Delete preset \"{preset.Name}\"?",
            "Delete");

        if (!confirmed)
        {
            return;
        }

        _presetLibrary.Presets.RemoveAll(p => string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
        _presetService.Save(_presetLibrary);

        _activePresetId = _presetLibrary.Presets.FirstOrDefault()?.Id;
        RefreshPresetList(_activePresetId);

        if (_activePresetId is not null)
        {
            LoadSelectedPreset();
        }

        CaptureLoadedPresetOrderSnapshot();
    }

    /// <summary>
    /// Resets only the grid to the default messages. Nothing is stored until Save, and the change
    /// shows as unsaved.
    /// </summary>
    private async Task ResetAllAsync()
    {
        var confirmed = await WinUiPageHelper.ConfirmAsync(
            XamlRoot,
            "Reset All",
            "Reset all quick chat messages in the editor to Rocket League defaults?",
            "Reset All");

        if (!confirmed)
        {
            return;
        }

        ApplyMessagesToGrid(DefaultMessages.Create());
        MarkUnsaved();
    }

    private QuickChatPreset? GetActivePreset()
    {
        if (string.IsNullOrWhiteSpace(_activePresetId))
        {
            return null;
        }

        return _presetLibrary.Presets.FirstOrDefault(p =>
            string.Equals(p.Id, _activePresetId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Inserts the list item at the preset's library index, appending if the list is shorter. It
    /// can also select the item with selection events suppressed, so SelectPreset does not write or
    /// load over the grid the caller has prepared.
    /// </summary>
    private void InsertPresetListItem(QuickChatPreset preset, bool select)
    {
        var libraryIndex = _presetLibrary.Presets.FindIndex(p =>
            string.Equals(p.Id, preset.Id, StringComparison.OrdinalIgnoreCase));
        if (libraryIndex < 0)
        {
            return;
        }

        var item = new PresetListItem(_presetLibrary.Presets[libraryIndex]);
        if (libraryIndex <= _presetItems.Count)
        {
            _presetItems.Insert(libraryIndex, item);
        }
        else
        {
            _presetItems.Add(item);
        }

        if (!select)
        {
            return;
        }

        _isRefreshingPresets = true;
        try
        {
            _activePresetId = preset.Id;
            _presetListView.SelectedItem = item;
        }
        finally
        {
            _isRefreshingPresets = false;
        }
    }

    /// <summary>
    /// Marks presetId as both active and loaded, and takes the grid snapshot that later edits are
    /// compared against.
    /// </summary>
    private void BindEditorToPreset(string presetId)
    {
        _activePresetId = presetId;
        _loadedEditorPresetId = presetId;
        CaptureLoadedEditorSnapshot();
    }

    private void CaptureLoadedEditorSnapshot()
    {
        _loadedEditorSnapshot = GetGridSnapshot();
        RefreshUnsavedState();
    }

    private bool IsGridDirty() =>
        !string.Equals(_loadedEditorSnapshot, GetGridSnapshot(), StringComparison.Ordinal);

    /// <summary>
    /// Ids are joined with "|", so any move, insert or removal changes the string.
    /// </summary>
    private string GetPresetOrderSnapshot() =>
        string.Join("|", _presetItems.Select(item => item.Preset.Id));

    private bool IsPresetOrderDirty() =>
        !string.Equals(_loadedPresetOrderSnapshot, GetPresetOrderSnapshot(), StringComparison.Ordinal);

    private void CaptureLoadedPresetOrderSnapshot()
    {
        _loadedPresetOrderSnapshot = GetPresetOrderSnapshot();
        RefreshUnsavedState();
    }

    /// <summary>
    /// Builds one line per row: layer, both direction keys and the message, joined by the U+001F
    /// control character. Rows are joined by newlines. Comparing two such strings detects any
    /// message change.
    /// </summary>
    private string GetGridSnapshot()
    {
        var parts = new string[_rows.Count];
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            parts[i] = string.Join('\x1f',
                row.LayerKey,
                row.CategoryKey,
                row.DirectionKey,
                row.Message ?? string.Empty);
        }

        return string.Join('\n', parts);
    }

    /// <summary>
    /// Recomputes state instead of setting a flag, so an edit reverted to the loaded text clears
    /// the unsaved state again.
    /// </summary>
    private void MarkUnsaved()
    {
        RefreshUnsavedState();
    }

    private void RefreshUnsavedState()
    {
        _hasUnsavedChanges = IsGridDirty() || IsPresetOrderDirty();
        UpdateSaveButtonState();
    }

    private void UpdateSaveButtonState()
    {
        WinUiPageHelper.UpdateSaveChangesButton(_saveButton, _hasUnsavedChanges);
    }

    /// <summary>
    /// Protected names are compared case-insensitively and cannot be renamed, cut or deleted.
    /// </summary>
    private static bool IsProtectedPresetName(string? name) =>
        string.Equals(name, QuickChatPresetService.DefaultPresetName, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(name, "Built-in Defaults", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The three keys locate the message in the nested dictionary, and Menu is the display label.
    /// MessageBox is set once BuildMessageListUi creates the row's TextBox.
    /// </summary>
    private sealed class ChatGridRow
    {
        public required string LayerKey { get; init; }
        public required string CategoryKey { get; init; }
        public required string DirectionKey { get; init; }
        public required string Menu { get; init; }
        public required string Category { get; init; }
        public required string Direction { get; init; }
        public TextBox? MessageBox { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
