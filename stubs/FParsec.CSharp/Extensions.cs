// Stands in for FParsec.CSharp's Extensions: running parsers and reading their results.
using Microsoft.FSharp.Core;
using static FParsec.CharParsers;

namespace FParsec.CSharp;

public static class Extensions
{
    public static ParserResult<T, Unit> Run<T>(this FSharpFunc<CharStream<Unit>, Reply<T>> p, string input)
        => CharParsers.run(p, input);

    /// <summary>The success case, or null when the parse failed.</summary>
    public static ParserResult<T, U>.Success? AsSuccess<T, U>(this ParserResult<T, U> result)
        => result as ParserResult<T, U>.Success;

    public static T Result<T, U>(this ParserResult<T, U>.Success success) => success.Item1;

    /// <summary>Applies p at the start of s and returns its reply; text after what p reads is left unread.</summary>
    public static Reply<T> ParseString<T>(this FSharpFunc<CharStream<Unit>, Reply<T>> p, string s)
    {
        using var stream = new CharStream<Unit>(s, 0, s.Length);
        return p.Invoke(stream);
    }
}
