// Stands in for FParsec.CSharp's PrimitivesCS: combinators handed on to FParsec.Primitives.
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace FParsec.CSharp;

public static class PrimitivesCS
{
    /// <summary>Runs p1 then p2 and returns both results as a value tuple.</summary>
    public static FSharpFunc<CharStream<U>, Reply<(T1, T2)>> And<T1, T2, U>(
        FSharpFunc<CharStream<U>, Reply<T1>> p1, FSharpFunc<CharStream<U>, Reply<T2>> p2)
        => Primitives.pipe2(p1, p2, FuncConvert.FromFunc<T1, T2, (T1, T2)>((a, b) => (a, b)));

    /// <summary>Runs p1 then p2 and keeps the result of p1.</summary>
    public static FSharpFunc<CharStream<U>, Reply<T1>> AndL<T1, T2, U>(
        FSharpFunc<CharStream<U>, Reply<T1>> p1, FSharpFunc<CharStream<U>, Reply<T2>> p2)
        => Primitives.op_DotGreaterGreater(p1, p2);

    /// <summary>Runs p1 then p2 and keeps the result of p2.</summary>
    public static FSharpFunc<CharStream<U>, Reply<T2>> AndR<T1, T2, U>(
        FSharpFunc<CharStream<U>, Reply<T1>> p1, FSharpFunc<CharStream<U>, Reply<T2>> p2)
        => Primitives.op_GreaterGreaterDot(p1, p2);

    public static FSharpFunc<CharStream<U>, Reply<R>> Map<T, R, U>(
        FSharpFunc<CharStream<U>, Reply<T>> p, Func<T, R> f)
        => Primitives.op_BarGreaterGreater(p, FuncConvert.FromFunc(f));

    public static FSharpFunc<CharStream<U>, Reply<FSharpList<T>>> Many<T, U>(FSharpFunc<CharStream<U>, Reply<T>> p)
        => Primitives.many(p);

    /// <summary>Zero or more p separated by the character sep.</summary>
    public static FSharpFunc<CharStream<U>, Reply<FSharpList<T>>> Many<T, U>(
        FSharpFunc<CharStream<U>, Reply<T>> p, char sep)
        => Primitives.sepBy(p, CharParsers.pchar<U>(sep));

    public static FSharpFunc<CharStream<U>, Reply<T>> Choice<T, U>(params FSharpFunc<CharStream<U>, Reply<T>>[] ps)
        => Primitives.choice(ps);

    public static FSharpFunc<CharStream<U>, Reply<T>> Between<T, U>(
        char open, FSharpFunc<CharStream<U>, Reply<T>> p, char close)
        => Primitives.between(CharParsers.pchar<U>(open), CharParsers.pchar<U>(close), p);
}
