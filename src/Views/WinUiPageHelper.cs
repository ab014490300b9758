using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Builds the shared page chrome (shell, header, footer, cards, banners, text) and the window scroll host.
/// Theme-dependent elements carry the tags WinUiThemeService refreshes on a theme change.
/// </summary>
internal static class WinUiPageHelper
{
    /// <summary>Gap between the page header and the page content.</summary>
    public static Thickness ContentAreaMargin => new(0, 16, 0, 0);

    public static Thickness GetPagePadding() => new(24, 20, 24, 20);

    private static object Resource(string key) => Application.Current.Resources[key];

    private static Brush ThemeBrush(string key) => (Brush)Resource(key);

    // ---- Text ----

    public static TextBlock Title(string text) => StyledText(text, "CqcTitleTextStyle");

    public static TextBlock SectionTitle(string text) => StyledText(text, "CqcSectionTitleStyle");

    public static TextBlock Body(string text) => StyledText(text, "CqcBodyTextStyle");

    public static TextBlock Caption(string text) => SecondaryTextOfSize(text, 12);

    public static TextBlock SecondaryText(string text) => SecondaryTextOfSize(text, 13);

    public static TextBlock FieldLabel(string text)
    {
        var label = Body(text);
        label.FontWeight = FontWeights.SemiBold;
        return label;
    }

    public static TextBlock Centered(TextBlock text)
    {
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.TextAlignment = TextAlignment.Center;
        return text;
    }

    private static TextBlock StyledText(string text, string styleKey) => new()
    {
        Text = text,
        Style = (Style)Resource(styleKey),
        Tag = "style:" + styleKey
    };

    private static TextBlock SecondaryTextOfSize(string text, double fontSize) => new()
    {
        Text = text,
        FontSize = fontSize,
        TextWrapping = TextWrapping.WrapWholeWords,
        Foreground = ThemeBrush("CqcTextSecondaryBrush"),
        Tag = "brush:CqcTextSecondaryBrush"
    };

    // ---- Page shell ----

    /// <summary>
    /// Header, content and footer inside the page padding. lockedLayout gives the content the remaining height
    /// (footer pinned to the bottom), otherwise the three follow one another. The content scrolls in its own
    /// viewer unless scrollContent or scrollBody is false.
    /// </summary>
    public static Grid BuildPageShell(
        FrameworkElement header,
        FrameworkElement body,
        FrameworkElement footer,
        Thickness? pageMargin = null,
        bool scrollContent = true,
        bool wrapContentInCard = false,
        bool lockedLayout = false,
        bool pageSurface = true,
        bool applySystemBackdrop = false,
        bool applyThemeBackground = true,
        bool scrollBody = true)
    {
        UIElement content = wrapContentInCard ? ThemedCard(body) : body;
        if (scrollContent && scrollBody)
        {
            content = CreateNestedScrollViewer(content);
        }

        var contentHost = new Border { Margin = ContentAreaMargin, Child = content };
        var shell = new Grid { Padding = pageMargin ?? GetPagePadding() };
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition
        {
            Height = lockedLayout ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
        });
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(contentHost, 1);
        Grid.SetRow(footer, 2);
        shell.Children.Add(header);
        shell.Children.Add(contentHost);
        shell.Children.Add(footer);

        // A system backdrop shows through a transparent page; otherwise the page and (pageSurface) the shell
        // take the theme background, renewed when the theme changes.
        void ApplyBackgrounds()
        {
            shell.Background = pageSurface && !applySystemBackdrop ? ThemeBrush("CqcBackgroundBrush") : null;
            if (VisualTreeHelper.GetParent(shell) is Page page && (applySystemBackdrop || applyThemeBackground))
            {
                page.Background = applySystemBackdrop ? null : ThemeBrush("CqcBackgroundBrush");
            }
        }

        ApplyBackgrounds();
        shell.Loaded += (_, _) => ApplyBackgrounds();
        shell.ActualThemeChanged += (_, _) => ApplyBackgrounds();
        return shell;
    }

    public static StackPanel BuildPageHeader(params UIElement[] parts)
    {
        var header = new StackPanel { Spacing = 4 };
        foreach (var part in parts)
        {
            header.Children.Add(part);
        }

        return header;
    }

    /// <summary>
    /// Footer row, right-aligned: status text and buttons in the given order.
    /// </summary>
    public static StackPanel BuildFooter(params UIElement[] items)
    {
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };
        foreach (var item in items)
        {
            if (item is FrameworkElement element)
            {
                element.VerticalAlignment = VerticalAlignment.Center;
            }

            footer.Children.Add(item);
        }

        return footer;
    }

    /// <summary>
    /// Natural height (logical pixels) of the page's shell at the given width.
    /// </summary>
    public static int MeasureShellHeight(Page page, double width)
    {
        if (page.Content is not FrameworkElement shell || width <= 0)
        {
            return 0;
        }

        shell.Measure(new Size(width, double.PositiveInfinity));
        var height = (int)Math.Ceiling(shell.DesiredSize.Height);
        shell.InvalidateMeasure();
        return height;
    }

    // ---- Scrolling ----

    /// <summary>
    /// The window's scroll host around the page. The page's theme moves to the host so later theme changes
    /// set on the window content reach the page.
    /// </summary>
    public static ScrollViewer CreateWindowScrollViewer(Page page)
    {
        var scrollViewer = new ScrollViewer
        {
            RequestedTheme = page.RequestedTheme,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            IsTabStop = false,
            Content = page
        };
        page.ClearValue(FrameworkElement.RequestedThemeProperty);
        return scrollViewer;
    }

    /// <summary>
    /// The page is as wide as the viewport, so its text wraps there. A locked-width page keeps at least
    /// contentMinWidth and scrolls sideways when the window is made narrower.
    /// </summary>
    public static void ConfigureHorizontalResizeScroll(Page page, ScrollViewer scrollHost, int contentMinWidth, bool lockContentWidth)
    {
        if (lockContentWidth)
        {
            page.MinWidth = contentMinWidth;
            scrollHost.HorizontalScrollMode = ScrollMode.Auto;
            scrollHost.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        page.Width = contentMinWidth;
        scrollHost.SizeChanged += (_, _) =>
        {
            if (scrollHost.ViewportWidth > 0)
            {
                page.Width = scrollHost.ViewportWidth;
            }
        };
    }

    /// <summary>
    /// Shows each scroll bar only while its content overflows.
    /// </summary>
    public static void RefreshAdaptiveScrollBars(ScrollViewer scrollHost)
    {
        scrollHost.UpdateLayout();
        if (scrollHost.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
        {
            scrollHost.VerticalScrollBarVisibility = scrollHost.ScrollableHeight > 0.5
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Hidden;
        }

        if (scrollHost.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
        {
            scrollHost.HorizontalScrollBarVisibility = scrollHost.ScrollableWidth > 0.5
                ? ScrollBarVisibility.Auto
                : ScrollBarVisibility.Hidden;
        }
    }

    /// <summary>
    /// A vertical scroll viewer inside a page. Unless focus is preserved, a click in it takes focus,
    /// so the keyboard scrolls it.
    /// </summary>
    public static ScrollViewer CreateNestedScrollViewer(UIElement content, bool preserveFocusOnPointerPress = true)
    {
        var scrollViewer = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            IsTabStop = !preserveFocusOnPointerPress
        };
        if (!preserveFocusOnPointerPress)
        {
            scrollViewer.PointerPressed += (_, _) => scrollViewer.Focus(FocusState.Pointer);
        }

        return scrollViewer;
    }

    /// <summary>
    /// A press outside any text box moves focus from a focused text box to the given control.
    /// </summary>
    public static void AttachClearTextInputFocusOnPointerPress(Page page, Control focusTarget)
    {
        page.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            for (var source = e.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
            {
                if (source is TextBox)
                {
                    return;
                }
            }

            if (page.XamlRoot is not null && FocusManager.GetFocusedElement(page.XamlRoot) is TextBox)
            {
                focusTarget.Focus(FocusState.Programmatic);
            }
        }), true);
    }

    // ---- Cards and banners ----

    /// <summary>
    /// A plain surface card (table-surface tag: its colours follow the theme).
    /// </summary>
    public static Border Card(UIElement child) => new()
    {
        Tag = "CqcTableSurface",
        Background = ThemeBrush("CqcSurfaceBrush"),
        BorderBrush = ThemeBrush("CqcBorderBrush"),
        BorderThickness = new Thickness(1),
        CornerRadius = (CornerRadius)Resource("CqcCornerRadius"),
        Padding = new Thickness(12),
        Child = child
    };

    /// <summary>
    /// A card with the theme's card style.
    /// </summary>
    public static Border ThemedCard(UIElement child) => new()
    {
        Tag = "CqcThemedCard",
        Style = (Style)Resource("CqcCardBorderStyle"),
        Background = ThemeBrush("CqcSurfaceBrush"),
        BorderBrush = ThemeBrush("CqcBorderBrush"),
        Child = child
    };

    /// <summary>
    /// A numbered step: an accent badge with the number beside the title and its description.
    /// </summary>
    public static Border StepCard(int number, string title, string description)
    {
        var badge = Banner("CqcInfoBanner", "CqcAccentSoftBrush", "CqcAccentBrush", new TextBlock
        {
            Text = number.ToString(),
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("CqcTextPrimaryBrush"),
            Tag = "brush:CqcTextPrimaryBrush"
        });
        badge.Width = 32;
        badge.Height = 32;
        badge.Padding = new Thickness(0);
        badge.CornerRadius = new CornerRadius(16);
        badge.VerticalAlignment = VerticalAlignment.Top;

        var text = new StackPanel { Spacing = 4, Children = { SectionTitle(title), Body(description) } };
        Grid.SetColumn(text, 1);
        var row = new Grid { ColumnSpacing = 12, Children = { badge, text } };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return ThemedCard(row);
    }

    public static Border InfoBanner(string text) => TextBanner("CqcInfoBanner", "CqcAccentSoftBrush", "CqcAccentBrush", text);

    public static Border WarningBanner(string text) => TextBanner("CqcWarningBanner", "CqcWarningSoftBrush", "CqcWarningBrush", text);

    public static Border ImportantNoticeBanner(string text) =>
        TextBanner("CqcImportantNoticeBanner", "CqcImportantSoftBrush", "CqcImportantBrush", text);

    /// <summary>
    /// The info banner with a light-bulb glyph, for the Instructions tips.
    /// </summary>
    public static Border InstructionTipsBanner(string text)
    {
        var icon = new FontIcon { Glyph = "\uE82F", FontSize = 18, VerticalAlignment = VerticalAlignment.Top };
        var message = Body(text);
        Grid.SetColumn(message, 1);
        var row = new Grid { ColumnSpacing = 10, Children = { icon, message } };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return Banner("CqcInfoBanner", "CqcAccentSoftBrush", "CqcAccentBrush", row);
    }

    private static Border TextBanner(string tag, string backgroundKey, string borderKey, string text) =>
        Banner(tag, backgroundKey, borderKey, Body(text));

    private static Border Banner(string tag, string backgroundKey, string borderKey, UIElement child) => new()
    {
        Tag = tag,
        Background = ThemeBrush(backgroundKey),
        BorderBrush = ThemeBrush(borderKey),
        BorderThickness = new Thickness(1),
        CornerRadius = (CornerRadius)Resource("CqcCornerRadiusSmall"),
        Padding = new Thickness(12, 8, 12, 8),
        Child = child
    };

    // ---- Buttons ----

    public static Button PrimaryButton(string text, Action? onClick = null)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 100,
            Tag = "CqcPrimaryButton",
            Style = (Style)Resource("CqcPrimaryButtonStyle")
        };
        if (onClick is not null)
        {
            button.Click += (_, _) => onClick();
        }

        return button;
    }

    public static Button CloseButton(Action onClose)
    {
        var button = new Button { Content = "Close", MinWidth = 90 };
        button.Click += (_, _) => onClose();
        return button;
    }

    /// <summary>
    /// "Save Changes", disabled until UpdateSaveChangesButton reports unsaved changes.
    /// </summary>
    public static Button CreateSaveChangesButton() => new()
    {
        Content = "Save Changes",
        MinWidth = 120,
        IsEnabled = false
    };

    /// <summary>
    /// Unsaved changes make the save button enabled and primary; otherwise it is a disabled plain button.
    /// </summary>
    public static void UpdateSaveChangesButton(Button button, bool hasUnsavedChanges)
    {
        button.IsEnabled = hasUnsavedChanges;
        if (hasUnsavedChanges)
        {
            button.Tag = "CqcPrimaryButton";
            button.Style = (Style)Resource("CqcPrimaryButtonStyle");
        }
        else
        {
            button.Tag = null;
            button.ClearValue(FrameworkElement.StyleProperty);
        }
    }

    // ---- Text inputs ----

    /// <summary>
    /// A form text box (tagged so a theme change restyles it); multiline accepts returns and wraps.
    /// </summary>
    public static TextBox CreateFormInput(bool multiline = false)
    {
        var textBox = new TextBox { Tag = "CqcFormInput" };
        ApplyFormInputStyle(textBox, multiline);
        return textBox;
    }

    public static void ApplyFormInputStyle(TextBox textBox, bool multiline)
    {
        ApplyInputBrushes(textBox);
        textBox.HorizontalAlignment = HorizontalAlignment.Stretch;
        textBox.AcceptsReturn = multiline;
        textBox.TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap;
        textBox.MinHeight = multiline ? 140 : 32;
        textBox.MaxHeight = multiline ? 280 : double.PositiveInfinity;
        ScrollViewer.SetVerticalScrollBarVisibility(textBox, multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden);
    }

    /// <summary>
    /// Standards for text boxes without a Cqc tag: centred text and the theme's accent as selection colour.
    /// </summary>
    public static void ApplyTextBoxStandards(TextBox textBox)
    {
        textBox.VerticalContentAlignment = VerticalAlignment.Center;
        if (Resource("CqcAccentBrush") is SolidColorBrush accent)
        {
            textBox.SelectionHighlightColor = accent;
        }
    }

    public static void ApplyBindingFieldStyle(TextBox textBox)
    {
        textBox.Tag = "CqcBindingField";
        textBox.Style = (Style)Resource("CqcBindingValueTextBoxStyle");
        ApplyInputBrushes(textBox);
    }

    /// <summary>
    /// Digits only, with the numeric on-screen keyboard.
    /// </summary>
    public static void ApplyNumericFieldStyle(TextBox textBox)
    {
        ApplyInputBrushes(textBox);
        textBox.VerticalContentAlignment = VerticalAlignment.Center;
        textBox.InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.Number) } };
        textBox.BeforeTextChanging += (_, args) => args.Cancel = !args.NewText.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Compact single-line message cell of the quick chat grid.
    /// </summary>
    public static void ApplyQuickChatMessageFieldStyle(TextBox textBox)
    {
        ApplyInputBrushes(textBox);
        textBox.FontSize = 12;
        textBox.Padding = new Thickness(6, 1, 6, 1);
        textBox.VerticalContentAlignment = VerticalAlignment.Center;
        textBox.TextWrapping = TextWrapping.NoWrap;
        textBox.AcceptsReturn = false;
    }

    /// <summary>
    /// Read-only, selectable, wrapping details text; its tag keeps the theme refresh off it.
    /// </summary>
    public static TextBox ReadOnlyDetailsTextBox() => new()
    {
        Tag = "CqcReadOnlyDisplay",
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        BorderThickness = new Thickness(0),
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private static void ApplyInputBrushes(TextBox textBox)
    {
        textBox.Background = ThemeBrush("CqcInputBackgroundBrush");
        textBox.Foreground = ThemeBrush("CqcTextPrimaryBrush");
        textBox.BorderBrush = ThemeBrush("CqcBorderBrush");
    }

    // ---- Dialogs (WinUiDialogHelper) ----

    public static Task ShowMessageAsync(
        XamlRoot? root,
        string message,
        string title = "Custom Quick Chats",
        bool preferSingleLine = false) =>
        WinUiDialogHelper.ShowMessageAsync(root, message, title, preferSingleLine);

    /// <summary>
    /// True when the primary button is chosen. showWarningGlyph puts a warning icon beside the message.
    /// </summary>
    public static async Task<bool> ConfirmAsync(
        XamlRoot? root,
        string title,
        string message,
        string primaryButtonText,
        string cancelButtonText = "Cancel",
        ContentDialogButton defaultButton = ContentDialogButton.Close,
        bool showWarningGlyph = false)
    {
        if (!showWarningGlyph)
        {
            return await WinUiDialogHelper.ConfirmAsync(root!, title, message, primaryButtonText, cancelButtonText, defaultButton);
        }

        var icon = new FontIcon
        {
            Glyph = "\uE7BA",
            FontSize = 28,
            Foreground = ThemeBrush("CqcWarningBrush"),
            VerticalAlignment = VerticalAlignment.Top
        };
        var text = WinUiDialogHelper.CreateMessageContent(message);
        Grid.SetColumn(text, 1);
        var content = new Grid { ColumnSpacing = 12, Children = { icon, text } };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var dialog = WinUiDialogHelper.Create(root!, title);
        dialog.Content = content;
        dialog.PrimaryButtonText = primaryButtonText;
        dialog.CloseButtonText = cancelButtonText;
        dialog.DefaultButton = defaultButton;
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Asks whether to discard the unsaved changes (described as e.g. "options changes"); true to discard.
    /// </summary>
    public static Task<bool> ConfirmDiscardUnsavedChangesAsync(XamlRoot? root, string changesDescription) =>
        ConfirmAsync(
            root,
            "Unsaved Changes",
            $"You have unsaved {changesDescription}. Close and discard them?",
            "Discard",
            "Keep Editing");

    // ---- Update pages ----

    public static Border BuildBetaUpdateInfoCard() => WarningBanner(
        "Beta builds bring new features before they reach the stable channel and may contain bugs. " +
        "You can return to the latest stable version at any time from Check for Updates.");

    public static Border BuildUpdateNotesSeparator()
    {
        var separator = Separator();
        separator.Margin = new Thickness(0, 4, 0, 4);
        return separator;
    }

    /// <summary>
    /// The release notes in a card that scrolls past maxHeight.
    /// </summary>
    public static Border BuildReleaseNotesCard(string? releaseNotes, double minHeight, double maxHeight)
    {
        var notes = Body(string.IsNullOrWhiteSpace(releaseNotes) ? "No release notes were provided." : releaseNotes.Trim());
        notes.IsTextSelectionEnabled = true;
        var scrollViewer = CreateNestedScrollViewer(notes);
        scrollViewer.MinHeight = minHeight;
        scrollViewer.MaxHeight = maxHeight;
        return Card(scrollViewer);
    }

    // ---- Instructions page ----

    /// <summary>
    /// The Instructions subtitle, with a link that opens the Setup Wizard.
    /// </summary>
    public static TextBlock BuildInstructionSubtitle(Action openSetupWizard)
    {
        var subtitle = Body("How Custom Quick Chats works, section by section. New here? Start with the ");
        var link = new Hyperlink { Inlines = { new Run { Text = "Setup Wizard" } } };
        link.Click += (_, _) => openSetupWizard();
        subtitle.Inlines.Add(link);
        subtitle.Inlines.Add(new Run { Text = "." });
        return subtitle;
    }

    /// <summary>
    /// Numbered links, three to a row, that jump to the sections.
    /// </summary>
    public static Border BuildInstructionsTableOfContents(IReadOnlyList<(string Title, string AnchorId)> entries, Action<string> jumpToSection)
    {
        const int columns = 3;
        var grid = new Grid { ColumnSpacing = 8 };
        for (var column = 0; column < columns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        for (var i = 0; i < entries.Count; i++)
        {
            if (i % columns == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var anchorId = entries[i].AnchorId;
            var link = new HyperlinkButton { Content = $"{i + 1}. {entries[i].Title}", Padding = new Thickness(4, 2, 4, 2) };
            link.Click += (_, _) => jumpToSection(anchorId);
            Grid.SetRow(link, i / columns);
            Grid.SetColumn(link, i % columns);
            grid.Children.Add(link);
        }

        return ThemedCard(new StackPanel { Spacing = 6, Children = { SectionTitle("Contents"), grid } });
    }

    public static Border BuildInstructionSectionSeparator() => Separator();

    public static StackPanel BuildInstructionActionButtonRow(params UIElement[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8
        };
        foreach (var button in buttons)
        {
            row.Children.Add(button);
        }

        return row;
    }

    /// <summary>
    /// A numbered section card: title (and its action button), bullets, then numbered steps.
    /// The anchor id is the card's automation id.
    /// </summary>
    public static Border BuildInstructionSection(
        int number,
        string anchorId,
        string title,
        IReadOnlyList<string> bullets,
        IReadOnlyList<string>? numberedSteps = null,
        Button? actionButton = null)
    {
        var panel = InstructionSectionPanel(number, title, actionButton);
        AddBullets(panel, bullets);
        for (var i = 0; i < (numberedSteps?.Count ?? 0); i++)
        {
            panel.Children.Add(ListRow($"{i + 1}.", numberedSteps![i]));
        }

        return InstructionSectionCard(anchorId, panel);
    }

    /// <summary>
    /// A numbered section card made of titled subsections, each with bullets and an optional closing note.
    /// </summary>
    public static Border BuildInstructionSectionWithSubsections(
        int number,
        string anchorId,
        string title,
        Button? actionButton,
        IReadOnlyList<(string Title, string[] Bullets, string? Note)> subsections)
    {
        var panel = InstructionSectionPanel(number, title, actionButton);
        foreach (var (subtitle, bullets, note) in subsections)
        {
            var heading = FieldLabel(subtitle);
            heading.Margin = new Thickness(0, 6, 0, 0);
            panel.Children.Add(heading);
            AddBullets(panel, bullets);
            if (!string.IsNullOrWhiteSpace(note))
            {
                panel.Children.Add(Caption(note));
            }
        }

        return InstructionSectionCard(anchorId, panel);
    }

    private static StackPanel InstructionSectionPanel(int number, string title, Button? actionButton)
    {
        var heading = SectionTitle($"{number}. {title}");
        heading.VerticalAlignment = VerticalAlignment.Center;
        var headerRow = new Grid { ColumnSpacing = 12, Children = { heading } };
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (actionButton is not null)
        {
            actionButton.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(actionButton, 1);
            headerRow.Children.Add(actionButton);
        }

        return new StackPanel { Spacing = 6, Children = { headerRow } };
    }

    private static Border InstructionSectionCard(string anchorId, StackPanel panel)
    {
        var card = ThemedCard(panel);
        AutomationProperties.SetAutomationId(card, anchorId);
        return card;
    }

    private static void AddBullets(StackPanel panel, IEnumerable<string> bullets)
    {
        foreach (var bullet in bullets)
        {
            panel.Children.Add(ListRow("\u2022", bullet));
        }
    }

    private static Grid ListRow(string marker, string text)
    {
        var markerBlock = Body(marker);
        markerBlock.MinWidth = 16;
        var textBlock = Body(text);
        Grid.SetColumn(textBlock, 1);
        var row = new Grid { ColumnSpacing = 6, Children = { markerBlock, textBlock } };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return row;
    }

    /// <summary>
    /// A one-pixel rule in the theme's border colour.
    /// </summary>
    private static Border Separator() => new()
    {
        Tag = "CqcTableCellBorder",
        Height = 1,
        BorderThickness = new Thickness(0, 1, 0, 0),
        BorderBrush = ThemeBrush("CqcBorderBrush"),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };
}
