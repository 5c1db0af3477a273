// Stand-in for AvalonDock's DockingManager: documents as tabs in the middle, tools in tab panes on the left and at the bottom.
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AvalonDock.Controls;
using AvalonDock.Layout;
using AvalonDock.Layout.Serialization;

namespace AvalonDock;

/// <summary>
/// Shows the contents of its Layout: one tab per content, with a LayoutItem as the tab header and the
/// item's View as the tab content. Contents come from DocumentsSource and AnchorablesSource (or from a
/// restored layout). ActiveContent follows the selected tab and the keyboard focus, and selects the
/// tab of the content it is set to.
/// </summary>
public class DockingManager : Control
{
    public static readonly DependencyProperty DocumentsSourceProperty = DependencyProperty.Register(nameof(DocumentsSource), typeof(IEnumerable), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged((IEnumerable?)e.OldValue, (IEnumerable?)e.NewValue, true)));

    public static readonly DependencyProperty AnchorablesSourceProperty = DependencyProperty.Register(nameof(AnchorablesSource), typeof(IEnumerable), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, (d, e) => ((DockingManager)d).OnSourceChanged((IEnumerable?)e.OldValue, (IEnumerable?)e.NewValue, false)));

    public static readonly DependencyProperty ActiveContentProperty = DependencyProperty.Register(nameof(ActiveContent), typeof(object), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DockingManager)d).OnActiveContentChanged(e.NewValue)));

    public static readonly DependencyProperty LayoutItemTemplateProperty = DependencyProperty.Register(nameof(LayoutItemTemplate), typeof(DataTemplate), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, (d, _) => ((DockingManager)d).UpdateItems()));

    public static readonly DependencyProperty LayoutItemTemplateSelectorProperty = DependencyProperty.Register(nameof(LayoutItemTemplateSelector), typeof(DataTemplateSelector), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, (d, _) => ((DockingManager)d).UpdateItems()));

    public static readonly DependencyProperty LayoutItemContainerStyleProperty = DependencyProperty.Register(nameof(LayoutItemContainerStyle), typeof(Style), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, (d, _) => ((DockingManager)d).UpdateItems()));

    public static readonly DependencyProperty LayoutItemContainerStyleSelectorProperty = DependencyProperty.Register(nameof(LayoutItemContainerStyleSelector), typeof(StyleSelector), typeof(DockingManager),
        new FrameworkPropertyMetadata(null, (d, _) => ((DockingManager)d).UpdateItems()));

    public static readonly DependencyProperty LayoutUpdateStrategyProperty = DependencyProperty.Register(nameof(LayoutUpdateStrategy), typeof(ILayoutUpdateStrategy), typeof(DockingManager));

    /// <summary>
    /// The layout is a fixed grid: a left tool pane, the document pane and a bottom tool pane,
    /// starting at 250 wide and 180 high and resized only by the two splitters. AvalonDock also
    /// lets panes float in their own windows, auto-hide to the edges and be dragged to new docking
    /// places, none of which can happen here.
    /// </summary>
    private readonly Grid grid = new();
    private readonly ColumnDefinition leftColumn = new() { Width = new GridLength(250) };
    private readonly RowDefinition bottomRow = new() { Height = new GridLength(180) };
    private readonly GridSplitter leftSplitter = new() { Width = 5, ResizeDirection = GridResizeDirection.Columns, ResizeBehavior = GridResizeBehavior.PreviousAndNext, HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly GridSplitter bottomSplitter = new() { Height = 5, ResizeDirection = GridResizeDirection.Rows, ResizeBehavior = GridResizeBehavior.PreviousAndNext, VerticalAlignment = VerticalAlignment.Stretch };
    private readonly (ILayoutContainer Pane, TabControl Tabs)[] panes;
    private readonly Dictionary<LayoutContent, LayoutItem> items = [];
    private GridLength leftWidth = new(250), bottomHeight = new(180);
    private int batch;
    private bool syncingActive;

    static DockingManager()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(typeof(DockingManager)));
        FocusableProperty.OverrideMetadata(typeof(DockingManager), new FrameworkPropertyMetadata(false));
    }

    public DockingManager()
    {
        Layout = new LayoutRoot();
        Layout.Updated += (_, _) => { if (batch == 0) Reconcile(); };
        Layout.PropertyChanged += LayoutPropertyChanged;
        TabControl left = NewPane(Dock.Bottom), documents = NewPane(Dock.Top), bottom = NewPane(Dock.Bottom);
        panes = [(Layout.LeftPane, left), (Layout.DocumentPane, documents), (Layout.BottomPane, bottom)];

        grid.ColumnDefinitions.Add(leftColumn);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 50 });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 50 });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(bottomRow);
        Place(left, 0, 0, 3);
        Place(leftSplitter, 1, 0, 3);
        Place(documents, 2, 0, 1);
        Place(bottomSplitter, 2, 1, 1);
        Place(bottom, 2, 2, 1);
        AddVisualChild(grid);
        UpdatePanes();
    }

    /// <summary>Raised when ActiveContent changes.</summary>
    public event EventHandler? ActiveContentChanged;

    /// <summary>Raised when contents are added, removed, moved, shown or hidden, and after a layout is restored.</summary>
    public event EventHandler? LayoutChanged;

    public LayoutRoot Layout { get; }

    public IEnumerable? DocumentsSource { get => (IEnumerable?)GetValue(DocumentsSourceProperty); set => SetValue(DocumentsSourceProperty, value); }

    public IEnumerable? AnchorablesSource { get => (IEnumerable?)GetValue(AnchorablesSourceProperty); set => SetValue(AnchorablesSourceProperty, value); }

    /// <summary>The model object of the active content (two-way by default).</summary>
    public object? ActiveContent { get => GetValue(ActiveContentProperty); set => SetValue(ActiveContentProperty, value); }

    public DataTemplate? LayoutItemTemplate { get => (DataTemplate?)GetValue(LayoutItemTemplateProperty); set => SetValue(LayoutItemTemplateProperty, value); }

    /// <summary>Picks each view's template; it is handed the model object.</summary>
    public DataTemplateSelector? LayoutItemTemplateSelector { get => (DataTemplateSelector?)GetValue(LayoutItemTemplateSelectorProperty); set => SetValue(LayoutItemTemplateSelectorProperty, value); }

    public Style? LayoutItemContainerStyle { get => (Style?)GetValue(LayoutItemContainerStyleProperty); set => SetValue(LayoutItemContainerStyleProperty, value); }

    /// <summary>Picks each LayoutItem's style; it is handed the model object and the LayoutItem.</summary>
    public StyleSelector? LayoutItemContainerStyleSelector { get => (StyleSelector?)GetValue(LayoutItemContainerStyleSelectorProperty); set => SetValue(LayoutItemContainerStyleSelectorProperty, value); }

    public ILayoutUpdateStrategy? LayoutUpdateStrategy { get => (ILayoutUpdateStrategy?)GetValue(LayoutUpdateStrategyProperty); set => SetValue(LayoutUpdateStrategyProperty, value); }

#nullable disable annotations
    /// <summary>The item of a layout content or of a model object, or null.</summary>
    public LayoutItem GetLayoutItemFromModel(object model) =>
        model is null ? null : items.Values.FirstOrDefault(i => i.LayoutElement == model || Equals(i.Model, model));
#nullable restore annotations

    private IEnumerable<LayoutContent> Contents => Layout.Descendents().OfType<LayoutContent>();

    internal LayoutContent? FindContentById(string contentId) => Contents.FirstOrDefault(c => c.ContentId == contentId && c.Content is not null);

    private LayoutContent? FindContent(object? model) => model is null ? null : Contents.FirstOrDefault(c => Equals(c.Content, model));

    /// <summary>The default close: a content from a source list is removed from it, any other leaves the layout.</summary>
    internal void CloseContent(LayoutContent content)
    {
        // A close here takes effect at once. No closing or closed event is raised and nothing can
        // cancel it, unlike AvalonDock, where a DocumentClosing handler may cancel the close.
        if (SourceList(content) is { } list && content.Content is { } model && list.Contains(model)) list.Remove(model);
        else content.Close();
    }

    internal void OnItemVisibilityChanged(LayoutItem item)
    {
        if (!items.ContainsKey(item.LayoutElement)) return;
        batch++;
        try { UpdatePanes(); }
        finally { batch--; }
        if (batch == 0) LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Puts restored contents in their panes in place of the current ones, adds back the source items
    /// they do not cover, adds restored contents missing from a source list to it, and restores selection.
    /// A restored content whose ContentId an existing content has is replaced by that content.
    /// </summary>
    internal void ApplyLayout(IReadOnlyList<RestoredContent> restored)
    {
        List<(LayoutContent Content, RestoredContent Saved)> placed = [];
        batch++;
        try
        {
            var existing = Contents.ToList();
            foreach (var (pane, _) in panes)
                foreach (var content in pane.Children.OfType<LayoutContent>().ToList()) pane.RemoveChild(content);
            foreach (var saved in restored)
            {
                var content = existing.FirstOrDefault(c => c.ContentId == saved.Model.ContentId && c.GetType() == saved.Model.GetType() && c.Content is not null) ?? saved.Model;
                if (placed.Any(p => p.Content == content || Equals(p.Content.Content, content.Content))) continue;
                if (content is LayoutAnchorable anchorable)
                {
                    anchorable.IsVisible = ((LayoutAnchorable)saved.Model).IsVisible;
                    (Layout.AnchorablePanes.FirstOrDefault(p => p.Name == saved.PaneName) ?? Layout.LeftPane).Children.Add(anchorable);
                }
                else Layout.DocumentPane.Children.Add(content);
                placed.Add((content, saved));
            }
            foreach (var item in DocumentsSource?.Cast<object>().ToList() ?? []) Insert(item, true);
            foreach (var item in AnchorablesSource?.Cast<object>().ToList() ?? []) Insert(item, false);
            Reconcile();
            foreach (var (content, _) in placed)
            {
                if (SourceList(content) is { } list && content.Content is { } model && !list.Contains(model))
                {
                    try { list.Add(model); }
                    catch (ArgumentException) { } // the list does not take this type
                }
            }
            foreach (var (content, saved) in placed) if (saved.IsSelected) content.IsSelected = true;
            if (placed.FirstOrDefault(p => p.Saved.IsActive).Content is { } active) SetCurrentValue(ActiveContentProperty, active.Content);
        }
        finally { batch--; }
        LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private IList? SourceList(LayoutContent content) =>
        (content is LayoutAnchorable ? AnchorablesSource : DocumentsSource) is IList { IsReadOnly: false, IsFixedSize: false } list ? list : null;

    private void OnSourceChanged(IEnumerable? oldSource, IEnumerable? newSource, bool documents)
    {
        NotifyCollectionChangedEventHandler handler = documents ? DocumentsSourceChanged : AnchorablesSourceChanged;
        if (oldSource is INotifyCollectionChanged oldNotify) oldNotify.CollectionChanged -= handler;
        batch++;
        try
        {
            foreach (var item in oldSource?.Cast<object>().ToList() ?? []) FindContent(item)?.Close();
            foreach (var item in newSource?.Cast<object>().ToList() ?? []) Insert(item, documents);
        }
        finally { batch--; }
        Reconcile();
        if (newSource is INotifyCollectionChanged newNotify) newNotify.CollectionChanged += handler;
    }

    private void DocumentsSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnSourceCollectionChanged((IEnumerable)sender!, e, true);

    private void AnchorablesSourceChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnSourceCollectionChanged((IEnumerable)sender!, e, false);

    private void OnSourceCollectionChanged(IEnumerable source, NotifyCollectionChangedEventArgs e, bool documents)
    {
        batch++;
        try
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                var models = source.Cast<object>().ToList();
                foreach (var content in Contents.Where(c => c is LayoutAnchorable != documents && c.Content is not null && !models.Contains(c.Content)).ToList())
                    content.Close();
                foreach (var item in models) Insert(item, documents);
            }
            else
            {
                foreach (var item in e.OldItems ?? Array.Empty<object>()) FindContent(item)?.Close();
                foreach (var item in e.NewItems ?? Array.Empty<object>()) Insert(item, documents);
            }
        }
        finally { batch--; }
        Reconcile();
    }

    /// <summary>Adds a content for a source item that has none, asking the LayoutUpdateStrategy first.</summary>
    private void Insert(object item, bool document)
    {
        if (FindContent(item) is not null) return;
        var strategy = LayoutUpdateStrategy;
        if (document)
        {
            var content = new LayoutDocument { Content = item };
            if (strategy?.BeforeInsertDocument(Layout, content, Layout.DocumentPane) != true) Layout.DocumentPane.Children.Add(content);
            strategy?.AfterInsertDocument(Layout, content);
        }
        else
        {
            var content = new LayoutAnchorable { Content = item };
            if (strategy?.BeforeInsertAnchorable(Layout, content, Layout.LeftPane) != true) Layout.LeftPane.Children.Add(content);
            strategy?.AfterInsertAnchorable(Layout, content);
        }
    }

    /// <summary>Makes the tabs match the panes: creates, moves and drops layout items.</summary>
    private void Reconcile()
    {
        batch++;
        try
        {
            HashSet<LayoutContent> present = [];
            foreach (var (pane, tabs) in panes)
            {
                var contents = pane.Children.OfType<LayoutContent>().Where(c => c.Content is not null).ToList();
                for (int i = 0; i < contents.Count; i++)
                {
                    var content = contents[i];
                    present.Add(content);
                    if (items.TryGetValue(content, out var item) && !Equals(item.Model, content.Content))
                    {
                        RemoveItem(item);
                        item = null;
                    }
                    item ??= CreateItem(content);
                    if (tabs.Items.IndexOf(item.Tab) != i)
                    {
                        foreach (var (_, other) in panes) other.Items.Remove(item.Tab);
                        tabs.Items.Insert(i, item.Tab);
                    }
                    if (item.IsSelected && tabs.SelectedItem != item.Tab) tabs.SelectedItem = item.Tab;
                }
                while (tabs.Items.Count > contents.Count) tabs.Items.RemoveAt(tabs.Items.Count - 1);
            }
            foreach (var stale in items.Values.Where(i => !present.Contains(i.LayoutElement)).ToList()) RemoveItem(stale);
            UpdatePanes();

            if (Layout.ActiveContent is { } active && !present.Contains(active))
            {
                // The active content left: the selected document (or nothing) becomes active.
                Layout.ActiveContent = (panes[1].Tabs.SelectedItem as TabItem)?.Header is LayoutItem selected ? selected.LayoutElement : null;
            }
            else if (Layout.ActiveContent is null && FindContent(ActiveContent) is { } pending)
            {
                // ActiveContent was set before its content arrived.
                syncingActive = true;
                try { Layout.ActiveContent = pending; }
                finally { syncingActive = false; }
                pending.IsSelected = true;
            }
        }
        finally { batch--; }
        if (batch == 0) LayoutChanged?.Invoke(this, EventArgs.Empty);
    }

    private LayoutItem CreateItem(LayoutContent content)
    {
        LayoutItem item = content is LayoutAnchorable anchorable ? new LayoutAnchorableItem(this, anchorable) : new LayoutDocumentItem(this, content);
        items[content] = item;
        UpdateItem(item);
        return item;
    }

    private void RemoveItem(LayoutItem item)
    {
        items.Remove(item.LayoutElement);
        foreach (var (_, tabs) in panes) tabs.Items.Remove(item.Tab);
        item.Detach();
    }

    private void UpdateItems()
    {
        foreach (var item in items.Values) UpdateItem(item);
    }

    private void UpdateItem(LayoutItem item)
    {
        item.View.ContentTemplate = LayoutItemTemplate;
        item.View.ContentTemplateSelector = LayoutItemTemplateSelector;
        item.Style = LayoutItemContainerStyle ?? LayoutItemContainerStyleSelector?.SelectStyle(item.Model, item);
    }

    /// <summary>Selects a shown tab in each pane that has none, and shows only tool panes with shown tabs.</summary>
    private void UpdatePanes()
    {
        foreach (var (_, tabs) in panes)
        {
            var shown = tabs.Items.OfType<TabItem>().Where(t => t.Header is LayoutItem { Visibility: Visibility.Visible }).ToList();
            if (shown.Count > 0 && (tabs.SelectedItem is not TabItem { Header: LayoutItem selected } || selected.Visibility != Visibility.Visible))
                tabs.SelectedItem = shown[0];
        }
        bool leftShown = HasShownTab(panes[0].Tabs), bottomShown = HasShownTab(panes[2].Tabs);
        if (leftShown != (panes[0].Tabs.Visibility == Visibility.Visible))
        {
            if (!leftShown && leftColumn.Width.Value > 0) leftWidth = leftColumn.Width;
            leftColumn.Width = leftShown ? leftWidth : new GridLength(0);
            panes[0].Tabs.Visibility = leftSplitter.Visibility = leftShown ? Visibility.Visible : Visibility.Collapsed;
        }
        if (bottomShown != (panes[2].Tabs.Visibility == Visibility.Visible))
        {
            if (!bottomShown && bottomRow.Height.Value > 0) bottomHeight = bottomRow.Height;
            bottomRow.Height = bottomShown ? bottomHeight : new GridLength(0);
            panes[2].Tabs.Visibility = bottomSplitter.Visibility = bottomShown ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static bool HasShownTab(TabControl tabs) => tabs.Items.OfType<TabItem>().Any(t => t.Header is LayoutItem { Visibility: Visibility.Visible });

    private void OnActiveContentChanged(object? model)
    {
        var content = FindContent(model);
        syncingActive = true;
        try { Layout.ActiveContent = content; }
        finally { syncingActive = false; }
        if (content is not null and not LayoutAnchorable { IsVisible: false }) content.IsSelected = true;
        ActiveContentChanged?.Invoke(this, EventArgs.Empty);
    }

    private void LayoutPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LayoutRoot.ActiveContent) || syncingActive) return;
        var model = Layout.ActiveContent?.Content;
        if (!Equals(ActiveContent, model)) SetCurrentValue(ActiveContentProperty, model);
    }

    private void Activate(TabControl tabs)
    {
        if (batch == 0 && tabs.SelectedItem is TabItem { Header: LayoutItem item } && !Equals(ActiveContent, item.Model))
            SetCurrentValue(ActiveContentProperty, item.Model);
    }

    private TabControl NewPane(Dock tabStripPlacement)
    {
        var tabs = new TabControl { TabStripPlacement = tabStripPlacement, Padding = new Thickness(0) };
        tabs.SelectionChanged += (sender, e) =>
        {
            if (e.OriginalSource != sender) return;
            foreach (var tab in e.RemovedItems.OfType<TabItem>())
                if (tab.Header is LayoutItem { IsDetached: false } item && !tab.IsSelected) item.SetCurrentValue(LayoutItem.IsSelectedProperty, false);
            foreach (var tab in e.AddedItems.OfType<TabItem>())
                if (tab.Header is LayoutItem { IsDetached: false } item) item.SetCurrentValue(LayoutItem.IsSelectedProperty, true);
            Activate(tabs);
        };
        tabs.IsKeyboardFocusWithinChanged += (_, e) => { if ((bool)e.NewValue) Activate(tabs); };
        return tabs;
    }

    private void Place(UIElement element, int column, int row, int rowSpan)
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        Grid.SetRowSpan(element, rowSpan);
        grid.Children.Add(element);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? grid : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        grid.Measure(constraint);
        return grid.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        grid.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
