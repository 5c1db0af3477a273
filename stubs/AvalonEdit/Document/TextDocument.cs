// Stand-in for AvalonEdit's TextDocument: a string with line lookups and a Changed event.
namespace ICSharpCode.AvalonEdit.Document;

public sealed class TextDocument
{
    private string text;
    private List<DocumentLine>? lines;

    public TextDocument() : this(string.Empty) { }

    public TextDocument(string initialText) => text = initialText ?? string.Empty;

    public event EventHandler<DocumentChangeEventArgs>? Changing;

    public event EventHandler<DocumentChangeEventArgs>? Changed;

    public event EventHandler? TextChanged;

    /// <summary>Setting the text replaces only the part that differs, so Changed reports the smallest edit.</summary>
    public string Text
    {
        get => text;
        set
        {
            value ??= string.Empty;
            int prefix = 0, max = Math.Min(text.Length, value.Length);
            while (prefix < max && text[prefix] == value[prefix]) prefix++;
            int suffix = 0;
            while (suffix < max - prefix && text[^(suffix + 1)] == value[^(suffix + 1)]) suffix++;
            Replace(prefix, text.Length - prefix - suffix, value.Substring(prefix, value.Length - prefix - suffix));
        }
    }

    public int TextLength => text.Length;

    public int LineCount => Lines.Count;

    public IReadOnlyList<DocumentLine> Lines => lines ??= SplitLines(text);

    public string GetText(int offset, int length) => text.Substring(offset, length);

    public char GetCharAt(int offset) => text[offset];

    public void Insert(int offset, string insertedText) => Replace(offset, 0, insertedText);

    public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

    public void Replace(int offset, int length, string newText)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset + length, text.Length, nameof(length));
        newText ??= string.Empty;
        if (length == 0 && newText.Length == 0) return;
        var args = new DocumentChangeEventArgs(offset, text.Substring(offset, length), newText);
        Changing?.Invoke(this, args);
        text = string.Concat(text.AsSpan(0, offset), newText, text.AsSpan(offset + length));
        lines = null;
        Changed?.Invoke(this, args);
        TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public DocumentLine GetLineByNumber(int number)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(number, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(number, LineCount);
        return Lines[number - 1];
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, text.Length);
        var all = Lines;
        int low = 0, high = all.Count - 1;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (all[mid].Offset <= offset) low = mid; else high = mid - 1;
        }
        return all[low];
    }

    /// <summary>Offset of a 1-based line and column, clamped to the document and to the line.</summary>
    public int GetOffset(TextLocation location) => GetOffset(location.Line, location.Column);

    public int GetOffset(int line, int column)
    {
        var documentLine = GetLineByNumber(Math.Clamp(line, 1, LineCount));
        return documentLine.Offset + Math.Clamp(column - 1, 0, documentLine.Length);
    }

    public TextLocation GetLocation(int offset)
    {
        var line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    private static List<DocumentLine> SplitLines(string text)
    {
        List<DocumentLine> result = [];
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is '\r' or '\n')
            {
                int delimiter = text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
                result.Add(new DocumentLine(result.Count + 1, start, i - start, delimiter));
                i += delimiter - 1;
                start = i + 1;
            }
        }
        result.Add(new DocumentLine(result.Count + 1, start, text.Length - start, 0));
        return result;
    }
}
