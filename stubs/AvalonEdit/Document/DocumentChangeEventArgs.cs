// Stand-in for AvalonEdit's DocumentChangeEventArgs: which text was replaced where.
namespace ICSharpCode.AvalonEdit.Document;

public class DocumentChangeEventArgs(int offset, string removedText, string insertedText) : EventArgs
{
    public int Offset { get; } = offset;

    public string RemovedText { get; } = removedText;

    public string InsertedText { get; } = insertedText;

    public int RemovalLength => RemovedText.Length;

    public int InsertionLength => InsertedText.Length;
}
