// Stand-in for AvalonEdit's TextArea: a TextBox kept in step with a TextDocument, plus the input handler and text view.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : Control
{
    private readonly TextBox textBox = new() { BorderThickness = new Thickness(0), AcceptsReturn = true, AcceptsTab = true };
    private TextDocument? document;
    private ITextAreaInputHandler? activeInputHandler;
    private bool updatingDocument;

    static TextArea()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextArea), new FrameworkPropertyMetadata(typeof(TextArea)));
        // The text box is the tab stop: IsTabStop set here is handed on to it.
        IsTabStopProperty.OverrideMetadata(typeof(TextArea), new FrameworkPropertyMetadata(false, null,
            (d, value) => { ((TextArea)d).textBox.IsTabStop = (bool)value; return false; }));
    }

    public TextArea()
    {
        AddVisualChild(textBox);
        textBox.TextChanged += TextBoxTextChanged;
        DefaultInputHandler = new TextAreaDefaultInputHandler(this);
        ActiveInputHandler = DefaultInputHandler;
    }

    public TextView TextView { get; } = new();

    public TextAreaDefaultInputHandler DefaultInputHandler { get; }

    /// <summary>The handler whose bindings are in effect; see TextAreaDefaultInputHandler.</summary>
    public ITextAreaInputHandler? ActiveInputHandler
    {
        get => activeInputHandler;
        set
        {
            if (value is not null && value.TextArea != this)
                throw new ArgumentException("The input handler belongs to another text area.", nameof(value));
            activeInputHandler?.Detach();
            activeInputHandler = value;
            activeInputHandler?.Attach();
            var editing = (value as TextAreaDefaultInputHandler)?.Editing ?? value as TextAreaInputHandler;
            textBox.AcceptsReturn = editing?.Handles(EditingCommands.EnterParagraphBreak) ?? false;
            textBox.AcceptsTab = editing?.Handles(EditingCommands.TabForward) ?? false;
        }
    }

    public TextDocument? Document
    {
        get => document;
        set
        {
            if (document == value) return;
            if (document is not null) document.Changed -= DocumentChanged;
            document = value;
            if (document is not null) document.Changed += DocumentChanged;
            textBox.Text = document?.Text ?? string.Empty;
        }
    }

    public bool IsReadOnly
    {
        get => textBox.IsReadOnly;
        set => textBox.IsReadOnly = value;
    }

    internal TextBox TextBox => textBox;

    /// <summary>Replaces the selection (or inserts at the caret) and puts the caret after the new text.</summary>
    public void ReplaceSelection(string text)
    {
        int start = textBox.SelectionStart;
        textBox.SelectedText = text;
        textBox.Select(start + text.Length, 0);
    }

    private void TextBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        if (document is null || document.Text == textBox.Text) return;
        updatingDocument = true;
        try { document.Text = textBox.Text; }
        finally { updatingDocument = false; }
    }

    private void DocumentChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (!updatingDocument && textBox.Text != document!.Text) textBox.Text = document.Text;
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (e.NewFocus == this) textBox.Focus();
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? textBox : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        textBox.Measure(constraint);
        return textBox.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        textBox.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
