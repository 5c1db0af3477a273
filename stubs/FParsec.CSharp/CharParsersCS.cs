// Stands in for FParsec.CSharp's CharParsersCS: character parsers handed on to FParsec.CharParsers.
using Microsoft.FSharp.Core;

namespace FParsec.CSharp;

public static class CharParsersCS
{
    public static FSharpFunc<CharStream<Unit>, Reply<string>> ManyChars(Func<char, bool> pred)
        => CharParsers.manySatisfy<Unit>(FuncConvert.FromFunc(pred));

    public static FSharpFunc<CharStream<U>, Reply<string>> ManyChars<U>(FSharpFunc<CharStream<U>, Reply<char>> p)
        => CharParsers.manyChars(p);

    /// <summary>One or more chars: the first satisfies pred1, the rest pred.</summary>
    public static FSharpFunc<CharStream<Unit>, Reply<string>> Many1Chars(Func<char, bool> pred1, Func<char, bool> pred)
        => CharParsers.many1Satisfy2<Unit>(FuncConvert.FromFunc(pred1), FuncConvert.FromFunc(pred));

    public static FSharpFunc<CharStream<Unit>, Reply<char>> CharP(char c) => CharParsers.pchar<Unit>(c);

    /// <summary>Parses the string s and returns value.</summary>
    public static FSharpFunc<CharStream<Unit>, Reply<T>> StringP<T>(string s, T value)
        => CharParsers.stringReturn<T, Unit>(s, value);

    public static FSharpFunc<CharStream<Unit>, Reply<char>> NoneOf(IEnumerable<char> chars)
        => CharParsers.noneOf<Unit>(chars);

    public static FSharpFunc<CharStream<Unit>, Reply<double>> Float => CharParsers.pfloat<Unit>();
}
