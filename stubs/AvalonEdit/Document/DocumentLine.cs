// Stand-in for AvalonEdit's DocumentLine: one line of a TextDocument, without its delimiter.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class DocumentLine
{
    internal DocumentLine(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    public int LineNumber { get; }

    public int Offset { get; }

    public int Length { get; }

    public int EndOffset => Offset + Length;

    public int DelimiterLength { get; }

    public int TotalLength => Length + DelimiterLength;

    public override string ToString() => $"[DocumentLine Number={LineNumber} Offset={Offset} Length={Length}]";
}
