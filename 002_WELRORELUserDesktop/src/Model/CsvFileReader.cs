/*
 * Splits a stream, one line per call, into comma-separated values with FParsec parser combinators,
 * and can honour double-quoted values with backslash escapes. Each ReadAsync call reads exactly
 * one line, counts it in LineNumber and returns its fields, or null at end of stream. Disposing
 * the reader leaves the underlying stream open.
 */
using FParsec;
using FParsec.CSharp;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static FParsec.CSharp.CharParsersCS;
using static FParsec.CSharp.PrimitivesCS;

namespace WELROREL.User.Desktop.Model;

public class CsvFileReader : IDisposable
{
    /// <summary>
    /// Takes everything up to the next comma, quotes included, and may match nothing, so an empty
    /// field or empty line yields an empty string.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<string>> UnquotedValueParser =
        ManyChars(c => c != ',');

    private static readonly FSharpFunc<CharStream<Unit>, Reply<char>> EscapedQuoteParser     = StringP<char>("\\\"", '"');
    private static readonly FSharpFunc<CharStream<Unit>, Reply<char>> EscapedBackslashParser = StringP<char>("\\\\", '\\');
    /// <summary>
    /// Inside quotes, a bare backslash or a quote cannot appear; a comma can.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<char>> UnescapedQuotedCharacterParser =
        NoneOf(new []{ '\\', '"' });

    /// <summary>
    /// Choice tries the escaped backslash and the escaped quote before a plain character. Example:
    /// "x, \"y\"" reads as x, "y" with its comma kept.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<string>> QuotedValueParser =
        Between('"', ManyChars(Choice(EscapedBackslashParser, EscapedQuoteParser, UnescapedQuotedCharacterParser)), '"');

    private static readonly FSharpFunc<CharStream<Unit>, Reply<FSharpList<string>>> UnquotedLineParser =
        Many(UnquotedValueParser, ',');

    /// <summary>
    /// For each field the quoted form is tried first, and the unquoted parser is used when the
    /// field does not start with a quote.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<FSharpList<string>>> QuotedLineParser = Many(Choice(
        QuotedValueParser,
        UnquotedValueParser), ',');

    private readonly StreamReader reader;
    private readonly bool         processQuotes;

    public CsvFileReader(Stream stream, bool processQuotes)
    {
        // With leaveOpen, Dispose closes this StreamReader but not the caller's stream.
        reader           = new StreamReader(stream, leaveOpen: true);
        this.processQuotes = processQuotes;
    }

    public int  LineNumber  { get; private set; }
    public bool EndOfStream => reader.EndOfStream;

    public async Task<string[]?> ReadAsync(CancellationToken cancellationToken = default)
    {
        var line = await reader.ReadLineAsync(cancellationToken);
        if (line == null)
            return null;
        // Counted before parsing, so after a FormatException LineNumber names the failing line.
        // Unlike the counts reader, blank lines are not skipped.
        LineNumber++;

        var result = processQuotes
            ? QuotedLineParser.ParseString(line)
            : UnquotedLineParser.ParseString(line);
        // An unterminated quoted value fails after consuming input, which comes back as an Error
        // reply.
        if (result.Status == ReplyStatus.Error)
            throw new FormatException();

        return result.Result.ToArray();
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
