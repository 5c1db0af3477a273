// Stand-in for AvalonEdit's StringSegment: a range of a string.
namespace ICSharpCode.AvalonEdit.Utils;

public readonly record struct StringSegment(string Text, int Offset, int Count)
{
    public StringSegment(string text) : this(text, 0, text.Length) { }

    public override string ToString() => Text.Substring(Offset, Count);
}
