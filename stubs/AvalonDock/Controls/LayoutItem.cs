// Stand-in for AvalonDock's layout items: the element per content that the container style targets; it is the tab header.
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AvalonDock.Layout;

namespace AvalonDock.Controls;

/// <summary>
/// One per content in the layout. Its DataContext is the item itself, so a container style binds the
/// model through Model (e.g. {Binding Model.Title}). Title, ContentId, IsSelected, IsActive and
/// CanClose are kept in step with the LayoutContent (LayoutElement).
/// </summary>
public abstract class LayoutItem : Control
{
    public static readonly DependencyProperty TitleProperty = Register(nameof(Title), typeof(string), null, (i, v) => i.LayoutElement.Title = (string?)v);

    public static readonly DependencyProperty ContentIdProperty = Register(nameof(ContentId), typeof(string), null, (i, v) => i.LayoutElement.ContentId = (string?)v);

    public static readonly DependencyProperty IsSelectedProperty = Register(nameof(IsSelected), typeof(bool), false, (i, v) =>
    {
        i.LayoutElement.IsSelected = (bool)v!;
        if (i.Tab.IsSelected != (bool)v!) i.Tab.IsSelected = (bool)v!;
    });

    public static readonly DependencyProperty IsActiveProperty = Register(nameof(IsActive), typeof(bool), false, (i, v) => i.LayoutElement.IsActive = (bool)v!);

    public static readonly DependencyProperty CanCloseProperty = Register(nameof(CanClose), typeof(bool), true, (i, v) => i.LayoutElement.CanClose = (bool)v!);

    /// <summary>
    /// This stub offers only a close command (plus hide on tool items). AvalonDock's item also has
    /// commands to float, dock as a document, activate and close all but this one, and an
    /// IconSource property, none of which exist here.
    /// </summary>
    public static readonly DependencyProperty CloseCommandProperty = Register(nameof(CloseCommand), typeof(ICommand), null, null);

    private readonly DockPanel header = new() { LastChildFill = true };

    static LayoutItem()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(LayoutItem), new FrameworkPropertyMetadata(typeof(LayoutItem)));
        FocusableProperty.OverrideMetadata(typeof(LayoutItem), new FrameworkPropertyMetadata(false));
    }

    private protected LayoutItem(DockingManager manager, LayoutContent content, DependencyProperty buttonCommand, DependencyProperty buttonShown)
    {
        Manager = manager;
        LayoutElement = content;
        Model = content.Content;
        DataContext = this;

        // Here the item draws its own tab header as a fixed close button and title text.
        // AvalonDock instead draws tab headers from its theme and from the manager's
        // DocumentHeaderTemplate and AnchorableHeaderTemplate, which this stub lacks.
        var button = new Button { Content = "\u00d7", Padding = new Thickness(3, 0, 3, 0), Margin = new Thickness(4, 0, 0, 0), Focusable = false, ToolTip = "Close", VerticalAlignment = VerticalAlignment.Center };
        button.SetBinding(Button.CommandProperty, new Binding(buttonCommand.Name) { Source = this });
        button.SetBinding(VisibilityProperty, new Binding(buttonShown.Name) { Source = this, Converter = new BooleanToVisibilityConverter() });
        DockPanel.SetDock(button, Dock.Right);
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
        header.Children.Add(button);
        header.Children.Add(text);
        AddVisualChild(header);

        View = new ContentPresenter { Content = Model };
        Tab = new TabItem { Header = this, Content = View, IsSelected = content.IsSelected };
        Tab.SetBinding(VisibilityProperty, new Binding(nameof(Visibility)) { Source = this });

        SetCurrentValue(TitleProperty, content.Title);
        SetCurrentValue(ContentIdProperty, content.ContentId);
        SetCurrentValue(IsSelectedProperty, content.IsSelected);
        SetCurrentValue(IsActiveProperty, content.IsActive);
        SetCurrentValue(CanCloseProperty, content.CanClose);
        SetCurrentValue(CloseCommandProperty, new DelegateCommand(() => Manager.CloseContent(LayoutElement), () => CanClose));
        content.PropertyChanged += ContentPropertyChanged;
    }

    public DockingManager Manager { get; }

    /// <summary>The layout content this item shows.</summary>
    public LayoutContent LayoutElement { get; }

    /// <summary>The model object (the content's Content).</summary>
    public object? Model { get; }

    /// <summary>Presents the model with the manager's LayoutItemTemplate or LayoutItemTemplateSelector.</summary>
    public ContentPresenter View { get; }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public string? ContentId { get => (string?)GetValue(ContentIdProperty); set => SetValue(ContentIdProperty, value); }

    public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

    public bool IsActive { get => (bool)GetValue(IsActiveProperty); set => SetValue(IsActiveProperty, value); }

    public bool CanClose { get => (bool)GetValue(CanCloseProperty); set => SetValue(CanCloseProperty, value); }

    /// <summary>By default closes the content: a document is removed from DocumentsSource, else from the layout.</summary>
    public ICommand? CloseCommand { get => (ICommand?)GetValue(CloseCommandProperty); set => SetValue(CloseCommandProperty, value); }

    internal TabItem Tab { get; }

    internal bool IsDetached { get; private set; }

    internal void Detach()
    {
        IsDetached = true;
        LayoutElement.PropertyChanged -= ContentPropertyChanged;
        BindingOperations.ClearAllBindings(this);
        Style = null;
    }

    protected virtual void OnContentPropertyChanged(string? name)
    {
        switch (name)
        {
            case nameof(LayoutContent.Title): Sync(TitleProperty, LayoutElement.Title); break;
            case nameof(LayoutContent.ContentId): Sync(ContentIdProperty, LayoutElement.ContentId); break;
            case nameof(LayoutContent.IsSelected): Sync(IsSelectedProperty, LayoutElement.IsSelected); break;
            case nameof(LayoutContent.IsActive): Sync(IsActiveProperty, LayoutElement.IsActive); break;
            case nameof(LayoutContent.CanClose): Sync(CanCloseProperty, LayoutElement.CanClose); break;
        }
    }

    private protected void Sync(DependencyProperty property, object? value)
    {
        if (!Equals(GetValue(property), value)) SetCurrentValue(property, value);
    }

    private void ContentPropertyChanged(object? sender, PropertyChangedEventArgs e) => OnContentPropertyChanged(e.PropertyName);

    private protected static DependencyProperty Register(string name, Type type, object? defaultValue, Action<LayoutItem, object?>? changed) =>
        DependencyProperty.Register(name, type, typeof(LayoutItem), new FrameworkPropertyMetadata(defaultValue, changed is null ? null : (d, e) =>
        {
            if (d is LayoutItem item && !item.IsDetached) changed(item, e.NewValue);
        }));

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? header : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        header.Measure(constraint);
        return header.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        header.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}

/// <summary>The item of a document; its header button runs CloseCommand.</summary>
public class LayoutDocumentItem : LayoutItem
{
    internal LayoutDocumentItem(DockingManager manager, LayoutContent document)
        : base(manager, document, CloseCommandProperty, CanCloseProperty) { }
}

/// <summary>
/// The item of a tool. Its Visibility is kept in step with the anchorable's IsVisible (bind it two-way
/// to the model to hide and show the tool); its header button runs HideCommand.
/// </summary>
public class LayoutAnchorableItem : LayoutItem
{
    /// <summary>
    /// Hiding is the only tool command in this stub, whereas AvalonDock's anchorable item also has
    /// auto-hide and dock commands.
    /// </summary>
    public static readonly DependencyProperty HideCommandProperty = DependencyProperty.Register(nameof(HideCommand), typeof(ICommand), typeof(LayoutAnchorableItem));

    public static readonly DependencyProperty CanHideProperty = DependencyProperty.Register(nameof(CanHide), typeof(bool), typeof(LayoutAnchorableItem),
        new FrameworkPropertyMetadata(true, (d, e) => { if (d is LayoutAnchorableItem { IsDetached: false } item) item.Anchorable.CanHide = (bool)e.NewValue; }));

    static LayoutAnchorableItem()
    {
        VisibilityProperty.OverrideMetadata(typeof(LayoutAnchorableItem), new PropertyMetadata(Visibility.Visible, (d, e) =>
        {
            if (d is not LayoutAnchorableItem { IsDetached: false } item) return;
            item.Anchorable.IsVisible = (Visibility)e.NewValue == Visibility.Visible;
            item.Manager.OnItemVisibilityChanged(item);
        }));
    }

    internal LayoutAnchorableItem(DockingManager manager, LayoutAnchorable anchorable)
        : base(manager, anchorable, HideCommandProperty, CanHideProperty)
    {
        Anchorable = anchorable;
        SetCurrentValue(CanHideProperty, anchorable.CanHide);
        SetCurrentValue(VisibilityProperty, anchorable.IsVisible ? Visibility.Visible : Visibility.Collapsed);
        SetCurrentValue(HideCommandProperty, new DelegateCommand(() => Anchorable.Hide(), () => CanHide));
    }

    public ICommand? HideCommand { get => (ICommand?)GetValue(HideCommandProperty); set => SetValue(HideCommandProperty, value); }

    public bool CanHide { get => (bool)GetValue(CanHideProperty); set => SetValue(CanHideProperty, value); }

    private LayoutAnchorable Anchorable { get; }

    protected override void OnContentPropertyChanged(string? name)
    {
        base.OnContentPropertyChanged(name);
        if (name == nameof(LayoutAnchorable.IsVisible)) Sync(VisibilityProperty, Anchorable.IsVisible ? Visibility.Visible : Visibility.Collapsed);
        else if (name == nameof(LayoutAnchorable.CanHide)) Sync(CanHideProperty, Anchorable.CanHide);
    }
}

internal sealed class DelegateCommand(Action execute, Func<bool> canExecute) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute();

    public void Execute(object? parameter)
    {
        if (canExecute()) execute();
    }
}
