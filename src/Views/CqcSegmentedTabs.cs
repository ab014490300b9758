/*
 * A WinUI grid that shows a horizontal row of tab buttons above a content area and displays at
 * most one tab's panel at a time. AddTab appends a button and its panel; clicking a button sets
 * SelectedIndex, which swaps the visible panel, restyles the buttons in attached mode and raises
 * SelectionChanged. Panels are mounted either in an internal grid in row 1 or in a grid supplied
 * by the caller. Brushes and corner radii are read from application resources, so those keys must
 * exist before the control is built or a tab is added.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace CustomQuickChats.WinUI.Views;

/// <summary>
/// Segmented tab strip that hosts multiple panels, showing one at a time.
/// When attached to a card, the strip visually joins the card below.
/// </summary>
internal sealed class CqcSegmentedTabs : Grid
{
    private readonly StackPanel _buttonRow;
    private readonly Grid _contentHost;
    /// <summary>
    /// When non-null, panels are mounted here and this control holds only the button row.
    /// </summary>
    private readonly Grid? _externalContentHost;
    private readonly bool _attachedToCard;
    private readonly bool _embedInParentCard;
    /// <summary>
    /// Entry order matches button order, and the index stored on each button refers to its position
    /// in this list.
    /// </summary>
    private readonly List<TabEntry> _tabs = [];
    /// <summary>
    /// Starts at 0 before any tab exists; the range check in the setter keeps it from moving while
    /// the list is empty.
    /// </summary>
    private int _selectedIndex;

    public event EventHandler? SelectionChanged;

    /// <summary>
    /// When <paramref name="externalContentHost"/> is set, panels are mounted in that grid.
    /// </summary>
    public CqcSegmentedTabs(Grid? externalContentHost = null, bool attachedToCard = false, bool embedInParentCard = false, bool wrapContentInCard = true)
    {
        _buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2
        };
        _contentHost = new Grid();
        _externalContentHost = externalContentHost;
        _attachedToCard = attachedToCard;
        _embedInParentCard = embedInParentCard;

        // Row 0 sizes to the buttons; the star row for content is added only when content is
        // hosted internally.
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        if (externalContentHost is null)
        {
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            _contentHost.Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcSurfaceBrush"];

            // The wrapping card has a square top-left corner and a -1 top margin, so its top
            // border tucks under the tab row.
            if (attachedToCard && wrapContentInCard)
            {
                Border contentCard = CreateAttachedContentCard(_contentHost);
                SetRow(contentCard, 1);
                Children.Add(contentCard);
            }
            else
            {
                SetRow(_contentHost, 1);
                Children.Add(_contentHost);
            }
        }

        SetRow(_buttonRow, 0);
        Children.Add(_buttonRow);

        // For example, attached without the card wrapper gives a bottom margin of 10, attached
        // with it gives 0, and unattached gives 6.
        Margin = attachedToCard
            ? new Thickness(0, 0, 0, wrapContentInCard ? 0 : 10)
            : new Thickness(0, 0, 0, 6);
    }

    private Grid TabContentHost => _externalContentHost ?? _contentHost;

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range values and the current index are ignored, so clicking the already
            // selected tab neither redraws nor raises SelectionChanged.
            if (value < 0 || value >= _tabs.Count || value == _selectedIndex)
            {
                return;
            }

            _selectedIndex = value;
            UpdateSelection();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddTab(string header, UIElement content)
    {
        // Captured before the entry is added, so the click handler below closes over this tab's
        // own position.
        int index = _tabs.Count;
        Button button = new()
        {
            Content = header,
            MinWidth = 120,
            MinHeight = 28,
            Padding = new Thickness(12, 2, 12, 4),
            Tag = index,
            Style = (Style)Application.Current.Resources["CqcSegmentedTabButtonStyle"]
        };

        if (_attachedToCard)
        {
            ApplyAttachedTabStyle(button, selected: false, _embedInParentCard);
        }

        button.Click += (_, _) => SelectedIndex = index;
        _buttonRow.Children.Add(button);

        _tabs.Add(new TabEntry(button, content));

        // The first tab is selected by setting the field directly, which shows its panel without
        // raising SelectionChanged.
        if (_tabs.Count == 1)
        {
            _selectedIndex = 0;
            ShowSelectedContent();
            if (_attachedToCard)
            {
                ApplyAttachedTabStyle(button, selected: true, _embedInParentCard);
            }
        }
    }

    internal void PrewarmTabContentLayout(double width)
    {
        // Width is clamped to at least 1 and height left unbounded, so each panel reports its
        // natural height for that width.
        var measureWidth = Math.Max(1, width);
        foreach (TabEntry tab in _tabs)
        {
            // Non-FrameworkElement panels are skipped.
            if (tab.Content is not FrameworkElement element)
            {
                continue;
            }

            element.Measure(new global::Windows.Foundation.Size(measureWidth, double.PositiveInfinity));
        }
    }

    private void ShowSelectedContent()
    {
        // Guards the case where no tab has been added yet.
        if (_selectedIndex < 0 || _selectedIndex >= _tabs.Count)
        {
            return;
        }

        UIElement selected = _tabs[_selectedIndex].Content;
        selected.Visibility = Visibility.Visible;
        if (selected is FrameworkElement frameworkElement)
        {
            frameworkElement.InvalidateMeasure();
            frameworkElement.InvalidateArrange();
        }

        // Adding before the removal loop means the selected panel is never detached and
        // re-attached when it is already mounted.
        if (!TabContentHost.Children.Contains(selected))
        {
            TabContentHost.Children.Add(selected);
        }

        // Keep only the active tab's content in the visual tree.
        for (int i = TabContentHost.Children.Count - 1; i >= 0; i--)
        {
            // Walking backwards keeps RemoveAt from shifting unvisited children; any child other
            // than the selected panel is removed, including ones an external host held beforehand.
            if (!ReferenceEquals(TabContentHost.Children[i], selected))
            {
                TabContentHost.Children.RemoveAt(i);
            }
        }
    }

    private void UpdateSelection()
    {
        ShowSelectedContent();

        for (int i = 0; i < _tabs.Count; i++)
        {
            bool selected = i == _selectedIndex;
            // Outside attached mode the buttons are left unchanged.
            if (_attachedToCard)
            {
                ApplyAttachedTabStyle(_tabs[i].Button, selected, _embedInParentCard);
            }
        }
    }

    private static void ApplyAttachedTabStyle(Button button, bool selected, bool embedInParentCard)
    {
        var surface = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcSurfaceAltBrush"];
        var accent = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcAccentBrush"];
        var border = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcBorderBrush"];
        var smallRadius = (Microsoft.UI.Xaml.CornerRadius)Application.Current.Resources["CqcCornerRadiusSmall"];

        button.BorderBrush = border;
        button.FontSize = 13;
        button.MinHeight = 30;
        // Only the top corners are rounded so the tab's bottom edge meets the card flat.
        button.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(
            smallRadius.TopLeft,
            smallRadius.TopRight,
            0,
            0);

        if (selected)
        {
            button.Background = accent;
            button.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
            button.BorderThickness = new Thickness(1, 1, 1, 0);
            button.Padding = new Thickness(14, 3, 14, 8);
            // A negative bottom margin pulls the selected tab over the card's top border: -2
            // normally, -1 when embedded in a parent card.
            button.Margin = new Thickness(0, 0, 2, embedInParentCard ? -1 : -2);
            button.Opacity = 1;
            return;
        }

        button.Background = surface;
        // Clearing the local value lets the foreground fall back to the button style instead of
        // keeping the white set while selected.
        button.ClearValue(Control.ForegroundProperty);
        button.BorderThickness = new Thickness(1, 1, 1, 0);
        button.Padding = new Thickness(14, 3, 14, 6);
        button.Margin = new Thickness(0, 0, 2, 0);
        button.Opacity = 1;
    }

    private static Border CreateAttachedContentCard(Grid contentHost)
    {
        var cornerRadius = (Microsoft.UI.Xaml.CornerRadius)Application.Current.Resources["CqcCornerRadius"];
        return new Border
        {
            Tag = "CqcThemedCard",
            Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcSurfaceBrush"],
            BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["CqcBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0, cornerRadius.TopRight, cornerRadius.BottomRight, cornerRadius.BottomLeft),
            Padding = new Thickness(12),
            Margin = new Thickness(0, -1, 0, 0),
            Child = contentHost
        };
    }

    /// <summary>
    /// Pairs each tab button with the panel it shows.
    /// </summary>
    private sealed class TabEntry(Button button, UIElement content)
    {
        public Button Button { get; } = button;
        public UIElement Content { get; } = content;
    }
}
