// Stand-in for AvalonEdit's TextEditor: a control around a TextArea that edits a TextDocument.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

/// <summary>A position in the text: its line and column.</summary>
public readonly record struct TextViewPosition(TextLocation Location)
{
    public TextViewPosition(int line, int column) : this(new TextLocation(line, column)) { }

    public int Line => Location.Line;

    public int Column => Location.Column;
}

public class TextEditor : Control
{
    public static readonly DependencyProperty DocumentProperty = DependencyProperty.Register(nameof(Document), typeof(TextDocument), typeof(TextEditor),
        new FrameworkPropertyMetadata(null, (d, e) => ((TextEditor)d).OnDocumentChanged((TextDocument?)e.OldValue, (TextDocument?)e.NewValue)));

    public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register(nameof(WordWrap), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.TextBox.TextWrapping = (bool)e.NewValue ? TextWrapping.Wrap : TextWrapping.NoWrap));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(TextEditor),
        new FrameworkPropertyMetadata(false, (d, e) => ((TextEditor)d).TextArea.IsReadOnly = (bool)e.NewValue));

    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor),
        new FrameworkPropertyMetadata(ScrollBarVisibility.Auto, (d, e) => ScrollViewer.SetHorizontalScrollBarVisibility(((TextEditor)d).TextArea.TextBox, (ScrollBarVisibility)e.NewValue)));

    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(typeof(TextEditor),
        new FrameworkPropertyMetadata(ScrollBarVisibility.Auto, (d, e) => ScrollViewer.SetVerticalScrollBarVisibility(((TextEditor)d).TextArea.TextBox, (ScrollBarVisibility)e.NewValue)));

    public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor));

    static TextEditor()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
        // Focus goes on to the text area; the editor itself is no tab stop.
        IsTabStopProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(false));
    }

    public TextEditor()
    {
        // The text area is the editor's only visual child and is laid out to the editor's full
        // size; AvalonEdit instead places it inside a ScrollViewer from the control template.
        AddVisualChild(TextArea);
        ScrollViewer.SetHorizontalScrollBarVisibility(TextArea.TextBox, HorizontalScrollBarVisibility);
        ScrollViewer.SetVerticalScrollBarVisibility(TextArea.TextBox, VerticalScrollBarVisibility);
        Document = new TextDocument();
    }

    /// <summary>Raised after the document's text changed.</summary>
    public event EventHandler? TextChanged;

    public TextArea TextArea { get; } = new();

    public TextDocument Document
    {
        get => (TextDocument)GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }

    public string Text
    {
        get => Document?.Text ?? string.Empty;
        // When Document is null, this stub makes a new document. AvalonEdit throws instead, and
        // after setting the text it puts the caret at 0 and clears the undo stack; this stub does
        // neither.
        set => (Document ??= new TextDocument()).Text = value;
    }

    public bool WordWrap
    {
        get => (bool)GetValue(WordWrapProperty);
        set => SetValue(WordWrapProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty);
        set => SetValue(HorizontalScrollBarVisibilityProperty, value);
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
        set => SetValue(VerticalScrollBarVisibilityProperty, value);
    }

    /// <summary>Kept for callers; the stand-in does not colour the text.</summary>
    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
        set => SetValue(SyntaxHighlightingProperty, value);
    }

    /// <summary>
    /// This stub only lets SelectionStart and SelectionLength be read; AvalonEdit's TextEditor also
    /// lets both be set.
    /// </summary>
    public int SelectionStart => TextArea.TextBox.SelectionStart;

    public int SelectionLength => TextArea.TextBox.SelectionLength;

    public int CaretOffset
    {
        get => TextArea.TextBox.CaretIndex;
        set => TextArea.TextBox.CaretIndex = value;
    }

    public void Select(int start, int length) => TextArea.TextBox.Select(start, length);

    public void SelectAll() => TextArea.TextBox.SelectAll();

    /// <summary>The text position under a point relative to this editor, or null when no character is there.</summary>
    public TextViewPosition? GetPositionFromPoint(Point point)
    {
        var textBox = TextArea.TextBox;
        int index = textBox.GetCharacterIndexFromPoint(TranslatePoint(point, textBox), false);
        return index < 0 || Document is null ? null : new TextViewPosition(Document.GetLocation(index));
    }

    private void OnDocumentChanged(TextDocument? oldDocument, TextDocument? newDocument)
    {
        if (oldDocument is not null) oldDocument.TextChanged -= DocumentTextChanged;
        if (newDocument is not null) newDocument.TextChanged += DocumentTextChanged;
        TextArea.Document = newDocument;
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    private void DocumentTextChanged(object? sender, EventArgs e) => TextChanged?.Invoke(this, EventArgs.Empty);

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) TextArea.TextBox.Focus();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? TextArea : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        TextArea.Measure(constraint);
        return TextArea.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        TextArea.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
