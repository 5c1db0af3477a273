// Stand-in for AvalonEdit's VisualLineElement, its text run properties and FormattedTextElement.
using System.Windows;

namespace ICSharpCode.AvalonEdit.Rendering;

public class VisualLineElement
{
    protected VisualLineElement(int visualLength, int documentLength)
    {
        VisualLength = visualLength;
        DocumentLength = documentLength;
    }

    public int VisualLength { get; }

    public int DocumentLength { get; }

    /// <summary>Offset of the element's text from the start of its visual line.</summary>
    public int RelativeTextOffset { get; set; }

    public VisualLineElementTextRunProperties TextRunProperties { get; } = new();
}

public sealed class VisualLineElementTextRunProperties
{
    public TextDecorationCollection? TextDecorations { get; private set; }

    public void SetTextDecorations(TextDecorationCollection? value) => TextDecorations = value;
}

/// <summary>An element showing the given text in place of documentLength characters of the document.</summary>
public class FormattedTextElement(string text, int documentLength) : VisualLineElement(1, documentLength)
{
    public string Text { get; } = text;
}
