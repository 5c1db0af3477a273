// Stands in for FParsec.CSharp's FSharpFunc helper: curried F# functions from C# delegates.
using Microsoft.FSharp.Core;

namespace FParsec.CSharp;

public static class FSharpFunc
{
    public static FSharpFunc<T1, R> From<T1, R>(Func<T1, R> f) => FuncConvert.FromFunc(f);

    public static FSharpFunc<T1, FSharpFunc<T2, R>> From<T1, T2, R>(Func<T1, T2, R> f) => FuncConvert.FromFunc(f);

    public static FSharpFunc<T1, FSharpFunc<T2, FSharpFunc<T3, R>>> From<T1, T2, T3, R>(Func<T1, T2, T3, R> f)
        => FuncConvert.FromFunc(f);
}
