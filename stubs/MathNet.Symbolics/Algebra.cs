// Stands in for MathNet.Symbolics' expansion: sums of products with like terms collected.
using System.Numerics;
using Microsoft.FSharp.Collections;

namespace MathNet.Symbolics;

/// <summary>An exact rational (Approx null) or an approximate real; any approximate operand makes the result approximate.</summary>
internal readonly struct Num
{
    private Num(BigInteger n, BigInteger d, double? approx) => (N, D, Approx) = (n, d, approx);

    public BigInteger N { get; }
    public BigInteger D { get; }
    public double? Approx { get; }

    public static Num Exact(BigInteger n, BigInteger d)
    {
        if (d.Sign < 0) (n, d) = (-n, -d);
        BigInteger gcd = BigInteger.GreatestCommonDivisor(n, d);
        return gcd.IsOne || gcd.IsZero ? new(n, d, null) : new(n / gcd, d / gcd, null);
    }

    public static Num Real(double value) => new(0, 1, value);

    public static readonly Num Zero = Exact(0, 1), One = Exact(1, 1);

    public bool IsExact => Approx is null;
    public double Value => Approx ?? Expression.ToDouble(N, D);
    public bool IsZero => IsExact ? N.IsZero : Approx == 0;
    public bool IsExactOne => IsExact && N.IsOne && D.IsOne;

    /// <summary>The value as a power to raise to exactly: an exact integer from -1024 to 1024.</summary>
    public int? SmallPower => IsExact && D.IsOne && BigInteger.Abs(N) <= 1024 ? (int)N : null;

    public static Num operator +(Num a, Num b)
        => a.IsExact && b.IsExact ? Exact(a.N * b.D + b.N * a.D, a.D * b.D) : Real(a.Value + b.Value);

    public static Num operator *(Num a, Num b)
        => a.IsExact && b.IsExact ? Exact(a.N * b.N, a.D * b.D) : Real(a.Value * b.Value);

    /// <summary>Raises to an integer power; an exact zero must not get a negative one.</summary>
    public Num Pow(int n)
    {
        if (!IsExact) return Real(Math.Pow(Value, n));
        return n >= 0
            ? Exact(BigInteger.Pow(N, n), BigInteger.Pow(D, n))
            : Exact(BigInteger.Pow(D, -n), BigInteger.Pow(N, -n));
    }

    public Expression ToExpression() => IsExact ? Expression.NewNumber(N, D) : Expression.NewApproximation(Approx!.Value);
}

/// <summary>A coefficient times opaque factors (atoms) raised to nonzero integer powers, keyed by the atom's text.</summary>
internal sealed class Term(Num coefficient, SortedDictionary<string, (Expression Atom, int Power)> factors)
{
    public Num Coefficient { get; } = coefficient;
    public SortedDictionary<string, (Expression Atom, int Power)> Factors { get; } = factors;

    /// <summary>Equal for like terms; the printed text of an atom never holds ';' or '@'.</summary>
    public string Key => string.Join(";", Factors.Select(f => f.Key + "@" + f.Value.Power));
    public int Degree => Factors.Values.Sum(f => f.Power);

    public Term Times(Term other)
    {
        var factors = new SortedDictionary<string, (Expression, int)>(Factors, StringComparer.Ordinal);
        foreach ((string key, (Expression atom, int power)) in other.Factors)
        {
            int sum = (factors.TryGetValue(key, out var f) ? f.Item2 : 0) + power;
            if (sum == 0) factors.Remove(key);
            else factors[key] = (atom, sum);
        }
        return new(Coefficient * other.Coefficient, factors);
    }

    public Term Pow(int n)
        => new(Coefficient.Pow(n), new(Factors.ToDictionary(f => f.Key, f => (f.Value.Atom, f.Value.Power * n)), StringComparer.Ordinal));
}

/// <summary>A sum of terms, like terms collected; no term has a zero coefficient.</summary>
internal sealed class Poly
{
    private const int MaxExpandedPower = 64;

    public Dictionary<string, Term> Terms { get; } = [];

    public static Poly Constant(Num value) => new Poly().Add(new(value, new(StringComparer.Ordinal)));

    public static Poly Atom(Expression atom, int power = 1)
        => new Poly().Add(new(Num.One, new(StringComparer.Ordinal) { [atom.ToString()] = (atom, power) }));

    /// <summary>The constant value, or null when a term has factors.</summary>
    public Num? AsConstant => Terms.Count == 0 ? Num.Zero
        : Terms.Count == 1 && Terms.Values.Single().Factors.Count == 0 ? Terms.Values.Single().Coefficient : null;

    private Poly Add(Term term)
    {
        if (Terms.TryGetValue(term.Key, out Term? existing)) term = new(existing.Coefficient + term.Coefficient, term.Factors);
        if (term.Coefficient.IsZero) Terms.Remove(term.Key);
        else Terms[term.Key] = term;
        return this;
    }

    public static Poly operator +(Poly a, Poly b)
    {
        var sum = new Poly();
        foreach (Term t in a.Terms.Values.Concat(b.Terms.Values)) sum.Add(t);
        return sum;
    }

    public static Poly operator *(Poly a, Poly b)
    {
        var product = new Poly();
        foreach (Term x in a.Terms.Values)
            foreach (Term y in b.Terms.Values)
                product.Add(x.Times(y));
        return product;
    }

    /// <summary>
    /// Raises to an exact integer power: a constant or a single term directly, a sum by repeated
    /// multiplication for powers 1 to 64; otherwise the sum stays an opaque factor.
    /// </summary>
    public Poly Pow(int n)
    {
        if (n == 0) return Constant(Num.One);
        if (AsConstant is { } c)
            return c.IsExact && c.IsZero && n < 0 ? Atom(Expression.NewPower(c.ToExpression(), Expression.Integer(n))) : Constant(c.Pow(n));
        if (Terms.Count == 1) return new Poly().Add(Terms.Values.Single().Pow(n));
        if (n < 0 || n > MaxExpandedPower) return Atom(ToExpression(), n);
        Poly result = this;
        for (int k = 1; k < n; k++) result *= this;
        return result;
    }

    /// <summary>The constant term first, then terms by degree and text; factors in text order.</summary>
    public Expression ToExpression()
    {
        List<Expression> terms = Terms.Values.OrderBy(t => t.Factors.Count == 0 ? 0 : 1).ThenBy(t => t.Degree)
            .ThenBy(t => t.Key, StringComparer.Ordinal).Select(TermExpression).ToList();
        return terms.Count switch
        {
            0 => Expression.Integer(0),
            1 => terms[0],
            _ => Expression.NewSum(ListModule.OfSeq(terms)),
        };
    }

    private static Expression TermExpression(Term term)
    {
        List<Expression> factors = term.Factors.Values
            .Select(f => f.Power == 1 ? f.Atom : Expression.NewPower(f.Atom, Expression.Integer(f.Power))).ToList();
        if (!term.Coefficient.IsExactOne || factors.Count == 0) factors.Insert(0, term.Coefficient.ToExpression());
        return factors.Count == 1 ? factors[0] : Expression.NewProduct(ListModule.OfSeq(factors));
    }
}

internal static class Algebra
{
    /// <summary>
    /// Expands products and integer powers of sums into a sum of terms and collects like terms.
    /// exp, log, other powers and division by a sum stay opaque factors (their arguments expanded).
    /// </summary>
    public static Poly Expand(Expression e)
    {
        switch (e)
        {
            case Expression.Number n:
                return Poly.Constant(Num.Exact(n.Numerator, n.Denominator));
            case Expression.Approximation a:
                return Poly.Constant(Num.Real(a.Item.RealValue));
            case Expression.Identifier:
                return Poly.Atom(e);
            case Expression.Sum s:
                return s.Item.Aggregate(Poly.Constant(Num.Zero), (acc, x) => acc + Expand(x));
            case Expression.Product p:
                return p.Item.Aggregate(Poly.Constant(Num.One), (acc, x) => acc * Expand(x));
            case Expression.Power q:
            {
                Poly b = Expand(q.Item1), x = Expand(q.Item2);
                Num? c = x.AsConstant;
                if (c is { SmallPower: { } n }) return b.Pow(n);
                if (c is { } exponent && b.AsConstant is { } value && !(exponent.IsExact && value.IsExact))
                    return Poly.Constant(Num.Real(Math.Pow(value.Value, exponent.Value)));
                // (exp y)^x is exp(y x).
                if (b.Terms.Count == 1 && b.Terms.Values.Single() is { Coefficient.IsExactOne: true, Factors.Count: 1 } t
                    && t.Factors.Values.Single() is (Expression.Exp y, 1))
                    return Expand(Expression.NewExp(Expression.NewProduct(ListModule.OfSeq([y.Item, q.Item2]))));
                return Poly.Atom(Expression.NewPower(b.ToExpression(), x.ToExpression()));
            }
            case Expression.Exp exp:
            {
                Poly x = Expand(exp.Item);
                if (x.AsConstant is { IsExact: true, IsZero: true }) return Poly.Constant(Num.One);
                if (x.AsConstant is { IsExact: false } c) return Poly.Constant(Num.Real(Math.Exp(c.Value)));
                return Poly.Atom(Expression.NewExp(x.ToExpression()));
            }
            case Expression.Ln ln:
            {
                Poly x = Expand(ln.Item);
                if (x.AsConstant is { IsExactOne: true }) return Poly.Constant(Num.Zero);
                if (x.AsConstant is { IsExact: false } c) return Poly.Constant(Num.Real(Math.Log(c.Value)));
                // log(exp y) is y for real y.
                if (x.Terms.Count == 1 && x.Terms.Values.Single() is { Coefficient.IsExactOne: true, Factors.Count: 1 } t
                    && t.Factors.Values.Single() is (Expression.Exp y, 1))
                    return Expand(y.Item);
                return Poly.Atom(Expression.NewLn(x.ToExpression()));
            }
            default:
                throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Brings a sum over one denominator: the factors with negative powers, each at the highest
    /// power a term has it. Numerator and denominator are expanded; when they are equal they cancel.
    /// </summary>
    public static Expression OverOneDenominator(Poly sum)
    {
        Poly denominator = Poly.Constant(Num.One);
        foreach (var factor in sum.Terms.Values.SelectMany(t => t.Factors.Values).Where(f => f.Power < 0)
            .GroupBy(f => f.Atom.ToString()).Select(g => (g.First().Atom, Power: -g.Min(f => f.Power))))
            denominator *= Poly.Atom(factor.Atom, factor.Power);
        if (denominator.AsConstant is not null) return sum.ToExpression();
        Poly numerator = Expand((sum * denominator).ToExpression()), below = Expand(denominator.ToExpression());
        return ((numerator.Terms.Count > 1 ? Poly.Atom(numerator.ToExpression()) : numerator)
            * (below.Terms.Count > 1 ? Poly.Atom(below.ToExpression(), -1) : below.Pow(-1))).ToExpression();
    }
}
