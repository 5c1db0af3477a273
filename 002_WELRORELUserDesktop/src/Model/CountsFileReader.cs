/*
 * Reads "label:count" lines one at a time, skipping blank lines, trimming the label and parsing
 * the count as an unsigned integer; LineNumber counts every line consumed, blank ones included.
 */
namespace WELROREL.User.Desktop.Model;

public class CountsFileReader : IDisposable
{
    private readonly StreamReader reader;

    public CountsFileReader(Stream stream) => reader = new StreamReader(stream);

    public int  LineNumber  { get; private set; }
    public bool EndOfStream => reader.EndOfStream;

    public async Task<(string Label, uint Counts)?> ReadAsync(CancellationToken cancellationToken = default)
    {
        var line = await reader.ReadLineAsync(cancellationToken);
        // Whitespace-only lines are skipped but still counted; a null line means end of stream and
        // returns null without counting.
        while (string.IsNullOrWhiteSpace(line))
        {
            if (line == null)
                return null;
            LineNumber++;
            line = await reader.ReadLineAsync(cancellationToken);
        }
        LineNumber++;

        // Example: "apples: 42" gives ("apples", 42). No colon or a second colon throws
        // FormatException, and uint.Parse throws on a negative or too-large count.
        var split = line.Split(':');
        if (split.Length != 2)
            throw new FormatException();
        return (split[0].Trim(), uint.Parse(split[1]));
    }

    #region Dispose

    private bool disposed;

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposed)
        {
            if (disposing)
                reader.Dispose();
            disposed = true;
        }
    }

    #endregion
}
