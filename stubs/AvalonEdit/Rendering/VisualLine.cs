// Stand-in for AvalonEdit's visual line, run construction context and line transformer interface.
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Utils;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>
/// Unlike AvalonEdit, where only the text view builds visual lines, any caller may construct one
/// here and names its last line.
/// </summary>
public sealed class VisualLine(TextDocument document, DocumentLine firstDocumentLine, DocumentLine lastDocumentLine)
{
    public TextDocument Document { get; } = document;

    public DocumentLine FirstDocumentLine { get; } = firstDocumentLine;

    public DocumentLine LastDocumentLine { get; } = lastDocumentLine;

    public int StartOffset => FirstDocumentLine.Offset;
}

public interface ITextRunConstructionContext
{
    TextDocument Document { get; }

    VisualLine VisualLine { get; }

    StringSegment GetText(int offset, int length);
}

public interface IVisualLineTransformer
{
    void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements);
}
