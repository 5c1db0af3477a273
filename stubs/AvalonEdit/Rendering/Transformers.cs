// Stand-in for AvalonEdit's DocumentColorizingTransformer and VisualLineElementGenerator.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    private IList<VisualLineElement> elements = [];

    protected ITextRunConstructionContext? CurrentContext { get; private set; }

    /// <summary>Calls ColorizeLine for each document line of the context's visual line.</summary>
    public void Transform(ITextRunConstructionContext context, IList<VisualLineElement> elements)
    {
        CurrentContext = context;
        this.elements = elements;
        try
        {
            for (int n = context.VisualLine.FirstDocumentLine.LineNumber; n <= context.VisualLine.LastDocumentLine.LineNumber; n++)
                ColorizeLine(context.Document.GetLineByNumber(n));
        }
        finally
        {
            CurrentContext = null;
            this.elements = [];
        }
    }

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Applies the action to each element of the line being transformed that overlaps [startOffset, endOffset).</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        int lineStart = CurrentContext?.VisualLine.StartOffset ?? 0;
        foreach (var element in elements)
        {
            int start = lineStart + element.RelativeTextOffset;
            if (start < endOffset && start + element.DocumentLength > startOffset)
                action(element);
        }
    }
}

public abstract class VisualLineElementGenerator
{
    protected ITextRunConstructionContext CurrentContext { get; private set; } = null!;

    public virtual void StartGeneration(ITextRunConstructionContext context) => CurrentContext = context;

    public virtual void FinishGeneration() => CurrentContext = null!;

    /// <summary>The first offset from startOffset at which this generator wants to construct an element, or -1.</summary>
    public abstract int GetFirstInterestedOffset(int startOffset);

    public abstract VisualLineElement? ConstructElement(int offset);
}
