// Stands in for MathNet.Symbolics' Expression: the expression tree, its text form and its numeric value.
using System.Globalization;
using System.Numerics;
using Microsoft.FSharp.Collections;

namespace MathNet.Symbolics;

/// <summary>
/// An immutable expression tree. Sum and Product hold their operands in F# lists. Subtraction is a sum
/// with a negated operand, negation a product with -1 and division a power with exponent -1.
/// </summary>
public abstract class Expression
{
    /// <summary>
    /// Only eight cases exist in this stub; the MathNet.Symbolics union also has cases such as
    /// Argument, Constant, Function, FunctionN, the infinities and Undefined.
    /// </summary>
    private Expression() { }

    /// <summary>An exact rational number, kept reduced with a positive denominator.</summary>
    public sealed class Number : Expression
    {
        /// <summary>
        /// In MathNet.Symbolics the Number case carries a single BigRational as its Item; this stub
        /// keeps a separate numerator and denominator instead and reduces them itself.
        /// </summary>
        internal Number(BigInteger numerator, BigInteger denominator)
        {
            if (denominator.IsZero) throw new DivideByZeroException();
            if (denominator.Sign < 0) (numerator, denominator) = (-numerator, -denominator);
            BigInteger gcd = BigInteger.GreatestCommonDivisor(numerator, denominator);
            if (!gcd.IsZero && !gcd.IsOne) (numerator, denominator) = (numerator / gcd, denominator / gcd);
            Numerator = numerator;
            Denominator = denominator;
        }

        public BigInteger Numerator { get; }
        public BigInteger Denominator { get; }
    }

    public sealed class Approximation : Expression
    {
        internal Approximation(MathNet.Symbolics.Approximation item) => Item = item;
        public MathNet.Symbolics.Approximation Item { get; }
    }

    public sealed class Identifier : Expression
    {
        /// <summary>
        /// The Identifier case holds a plain string here, whereas in MathNet.Symbolics it holds a
        /// Symbol.
        /// </summary>
        internal Identifier(string item) => Item = item;
        public string Item { get; }
    }

    public sealed class Sum : Expression
    {
        internal Sum(FSharpList<Expression> item) => Item = item;
        public FSharpList<Expression> Item { get; }
    }

    public sealed class Product : Expression
    {
        internal Product(FSharpList<Expression> item) => Item = item;
        public FSharpList<Expression> Item { get; }
    }

    /// <summary>Item1 raised to the power Item2.</summary>
    public sealed class Power : Expression
    {
        internal Power(Expression item1, Expression item2) => (Item1, Item2) = (item1, item2);
        public Expression Item1 { get; }
        public Expression Item2 { get; }
    }

    /// <summary>The exponential function; e itself is exp(1).</summary>
    public sealed class Exp : Expression
    {
        /// <summary>
        /// Exp and Ln are union cases of their own in this stub; MathNet.Symbolics writes them as
        /// the Function case with Function.Exp or Function.Ln, and e there is the constant E rather
        /// than exp(1).
        /// </summary>
        internal Exp(Expression item) => Item = item;
        public Expression Item { get; }
    }

    /// <summary>The natural logarithm.</summary>
    public sealed class Ln : Expression
    {
        internal Ln(Expression item) => Item = item;
        public Expression Item { get; }
    }

    public static Expression NewNumber(BigInteger numerator, BigInteger denominator) => new Number(numerator, denominator);
    public static Expression NewApproximation(MathNet.Symbolics.Approximation item) => new Approximation(item);
    public static Expression NewIdentifier(string item) => new Identifier(item);
    public static Expression NewSum(FSharpList<Expression> item) => new Sum(item);
    public static Expression NewProduct(FSharpList<Expression> item) => new Product(item);
    public static Expression NewPower(Expression item1, Expression item2) => new Power(item1, item2);
    public static Expression NewExp(Expression item) => new Exp(item);
    public static Expression NewLn(Expression item) => new Ln(item);

    internal static Expression Integer(BigInteger value) => new Number(value, BigInteger.One);

    /// <summary>The value, with every identifier looked up in <paramref name="values"/>.</summary>
    /// <exception cref="KeyNotFoundException">An identifier has no value.</exception>
    public double Evaluate(IDictionary<string, FloatingPoint> values) => this switch
    {
        Number n => ToDouble(n.Numerator, n.Denominator),
        Approximation a => a.Item.RealValue,
        Identifier i => values.TryGetValue(i.Item, out FloatingPoint? v)
            ? v.RealValue
            : throw new KeyNotFoundException($"The variable '{i.Item}' has no value."),
        Sum s => s.Item.Sum(x => x.Evaluate(values)),
        Product p => p.Item.Aggregate(1.0, (acc, x) => acc * x.Evaluate(values)),
        Power p => Math.Pow(p.Item1.Evaluate(values), p.Item2.Evaluate(values)),
        Exp e => Math.Exp(e.Item.Evaluate(values)),
        Ln l => Math.Log(l.Item.Evaluate(values)),
        _ => throw new NotSupportedException(),
    };

    internal static double ToDouble(BigInteger numerator, BigInteger denominator)
    {
        double n = (double)numerator, d = (double)denominator;
        if (!double.IsInfinity(n) && !double.IsInfinity(d)) return n / d;
        return numerator.Sign * Math.Exp(BigInteger.Log(BigInteger.Abs(numerator)) - BigInteger.Log(denominator));
    }

    /// <summary>
    /// Text that UserLib's formula parser reads: + - * / ^, exp(), log() for the natural log and plain
    /// invariant decimals. No minus is written where an operand is expected: a negative stands alone
    /// as "0 - x", and a sum starts with a positive term where it has one.
    /// </summary>
    public override string ToString() => Write(this, 0);

    // Levels: 1 sum (or "0 - x"), 2 product or quotient, 3 power, 4 atom.
    private static string Write(Expression e, int minLevel)
    {
        (string text, int level) = Render(e);
        return level < minLevel ? "(" + text + ")" : text;
    }

    private static (string, int) Render(Expression e)
    {
        if (IsNegative(e)) return ("0 - " + Write(Negated(e), 2), 1);
        switch (e)
        {
            case Number n when n.Denominator.IsOne:
                return (n.Numerator.ToString(CultureInfo.InvariantCulture), 4);
            case Number n:
                return TerminatingDecimal(n.Numerator, n.Denominator) is { } text
                    ? (text, 4)
                    : (n.Numerator.ToString(CultureInfo.InvariantCulture) + " / " + n.Denominator.ToString(CultureInfo.InvariantCulture), 2);
            case Approximation a:
                return WriteDouble(a.Item.RealValue);
            case Identifier i:
                return (i.Item, 4);
            case Sum s when s.Item.IsEmpty:
                return ("0", 4);
            case Sum s:
            {
                List<Expression> terms = [.. s.Item];
                int first = terms.FindIndex(t => !IsNegative(t));
                var sb = new System.Text.StringBuilder(first < 0 ? "0" : Write(terms[first], 1));
                for (int k = 0; k < terms.Count; k++)
                {
                    if (k == first) continue;
                    sb.Append(IsNegative(terms[k]) ? " - " + Write(Negated(terms[k]), 2) : " + " + Write(terms[k], 1));
                }
                return (sb.ToString(), 1);
            }
            case Product p:
            {
                List<string> numerator = [], denominator = [];
                foreach (Expression f in p.Item)
                {
                    if (f is Number { Denominator.IsOne: false, Numerator.Sign: > 0 } r && TerminatingDecimal(r.Numerator, r.Denominator) is null)
                    {
                        if (!r.Numerator.IsOne) numerator.Add(r.Numerator.ToString(CultureInfo.InvariantCulture));
                        denominator.Add(r.Denominator.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (f is Power { Item2: Number { Numerator.Sign: < 0 } } q)
                        denominator.Add(Write(Reciprocal(q), 3));
                    else
                        numerator.Add(Write(f, 2));
                }
                string top = numerator.Count == 0 ? "1" : string.Join(" * ", numerator);
                if (denominator.Count == 0) return (top, 2);
                return (top + " / " + (denominator.Count == 1 ? denominator[0] : "(" + string.Join(" * ", denominator) + ")"), 2);
            }
            case Power { Item2: Number { Numerator.Sign: < 0 } } q:
                return ("1 / " + Write(Reciprocal(q), 3), 2);
            case Power q:
                return (Write(q.Item1, 4) + "^" + Write(q.Item2, 4), 3);
            case Exp x:
                return ("exp(" + Write(x.Item, 0) + ")", 4);
            case Ln l:
                return ("log(" + Write(l.Item, 0) + ")", 4);
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>A negative number, or a product whose first factor is a negative number.</summary>
    private static bool IsNegative(Expression e) => e switch
    {
        Number n => n.Numerator.Sign < 0,
        Approximation a => a.Item.RealValue < 0,
        Product { Item.IsEmpty: false } p => p.Item.Head is Number or Approximation && IsNegative(p.Item.Head),
        _ => false,
    };

    /// <summary>The negation of a value for which <see cref="IsNegative"/> holds.</summary>
    private static Expression Negated(Expression e)
    {
        switch (e)
        {
            case Number n: return new Number(-n.Numerator, n.Denominator);
            case Approximation a: return new Approximation(-a.Item.RealValue);
            case Product p:
            {
                Expression head = Negated(p.Item.Head);
                FSharpList<Expression> rest = p.Item.Tail;
                if (head is Number { Numerator.IsOne: true, Denominator.IsOne: true })
                    return rest.Length == 1 ? rest.Head : rest.IsEmpty ? head : new Product(rest);
                return new Product(FSharpList<Expression>.Cons(head, rest));
            }
            default: throw new InvalidOperationException();
        }
    }

    /// <summary>x^-n as x^n (or x where n is 1).</summary>
    private static Expression Reciprocal(Power q)
    {
        var n = (Number)q.Item2;
        return n.Numerator == -1 && n.Denominator.IsOne ? q.Item1 : new Power(q.Item1, new Number(-n.Numerator, n.Denominator));
    }

    /// <summary>The plain decimal text of |n|/d when d has no prime factor but 2 and 5.</summary>
    private static string? TerminatingDecimal(BigInteger n, BigInteger d)
    {
        int twos = 0, fives = 0;
        BigInteger rest = d;
        for (; rest.IsEven; twos++) rest /= 2;
        for (; rest % 5 == 0; fives++) rest /= 5;
        if (!rest.IsOne) return null;
        int places = Math.Max(twos, fives);
        string digits = (BigInteger.Abs(n) * BigInteger.Pow(10, places) / d).ToString(CultureInfo.InvariantCulture);
        if (places == 0) return digits;
        digits = digits.PadLeft(places + 1, '0');
        return (digits[..^places] + "." + digits[^places..]).TrimEnd('0').TrimEnd('.');
    }

    private static (string, int) WriteDouble(double value)
    {
        if (double.IsNaN(value)) return ("0 / 0", 2);
        if (double.IsInfinity(value)) return ("1 / 0", 2);
        (BigInteger n, BigInteger d) = DecimalRational(value);
        return (TerminatingDecimal(n, d)!, 4);
    }

    /// <summary>The shortest decimal that round-trips to a finite <paramref name="value"/>, as an exact fraction.</summary>
    internal static (BigInteger, BigInteger) DecimalRational(double value)
    {
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        int e = text.IndexOf('E');
        string mantissa = e < 0 ? text : text[..e];
        int exponent = e < 0 ? 0 : int.Parse(text[(e + 1)..], CultureInfo.InvariantCulture);
        int dot = mantissa.IndexOf('.');
        if (dot >= 0)
        {
            exponent -= mantissa.Length - dot - 1;
            mantissa = mantissa.Remove(dot, 1);
        }
        BigInteger digits = BigInteger.Parse(mantissa, CultureInfo.InvariantCulture);
        return exponent >= 0
            ? (digits * BigInteger.Pow(10, exponent), BigInteger.One)
            : (digits, BigInteger.Pow(10, -exponent));
    }
}
