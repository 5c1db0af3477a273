// Stand-in for AvalonDock's layout contents: a document or a tool (anchorable) wrapping a model object.
namespace AvalonDock.Layout;

public abstract class LayoutContent : LayoutElement
{
    private string? title;
    private string? contentId;
    private object? content;
    private bool isSelected;
    private bool isActive;
    private bool canClose = true;

    public string? Title { get => title; set => Set(ref title, value); }

    /// <summary>Identifies the content when a layout is saved and restored.</summary>
    public string? ContentId { get => contentId; set => Set(ref contentId, value); }

    /// <summary>The model object shown.</summary>
    public object? Content
    {
        get => content;
        set
        {
            if (Set(ref content, value)) Root?.RaiseUpdated();
        }
    }

    /// <summary>Whether this is the content shown in its pane.</summary>
    public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }

    public bool IsActive
    {
        get => isActive;
        set
        {
            if (!Set(ref isActive, value) || Root is not { } root) return;
            if (value) root.ActiveContent = this;
            else if (root.ActiveContent == this) root.ActiveContent = null;
        }
    }

    public bool CanClose { get => canClose; set => Set(ref canClose, value); }

    /// <summary>Takes the content out of the layout.</summary>
    public void Close() => Parent?.RemoveChild(this);

    public override string ToString() => $"{GetType().Name} {ContentId ?? Title}";
}

public class LayoutDocument : LayoutContent
{
}

public class LayoutAnchorable : LayoutContent
{
    private bool isVisible = true;
    private bool canHide = true;

    /// <summary>A hidden tool stays in its pane without a tab.</summary>
    public bool IsVisible { get => isVisible; set => Set(ref isVisible, value); }

    public bool IsHidden => !IsVisible;

    public bool CanHide { get => canHide; set => Set(ref canHide, value); }

    public void Hide() => IsVisible = false;

    public void Show() => IsVisible = true;
}

/// <summary>Lets the application place new documents and tools; returning true means the content was placed.</summary>
public interface ILayoutUpdateStrategy
{
    bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow, ILayoutContainer destinationContainer);

    void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown);

    bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow, ILayoutContainer destinationContainer);

    void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown);
}
