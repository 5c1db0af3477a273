// Stand-in for AvalonEdit's TextLocation: a 1-based line and column in a document.
namespace ICSharpCode.AvalonEdit.Document;

public readonly record struct TextLocation(int Line, int Column)
{
    public static readonly TextLocation Empty = new(0, 0);

    public bool IsEmpty => Line <= 0 && Column <= 0;

    public override string ToString() => $"(Line {Line} Col {Column})";
}
