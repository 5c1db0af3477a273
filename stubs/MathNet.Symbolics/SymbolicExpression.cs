// Stands in for MathNet.Symbolics' SymbolicExpression: builds, expands, evaluates and prints expressions.
using System.Numerics;
using Microsoft.FSharp.Collections;

namespace MathNet.Symbolics;

/// <summary>
/// An expression under construction. The builders only combine trees; <see cref="RationalExpand"/>
/// multiplies out and collects like terms.
/// </summary>
public sealed class SymbolicExpression(Expression expression)
{
    public Expression Expression { get; } = expression;

    public static SymbolicExpression Zero { get; } = Number(0);
    public static SymbolicExpression One { get; } = Number(1);

    /// <summary>Euler's number, written exp(1).</summary>
    public static SymbolicExpression E { get; } = new(Expression.NewExp(Expression.Integer(1)));

    public static SymbolicExpression Variable(string name) => new(Expression.NewIdentifier(name));

    /// <summary>An exact integer.</summary>
    public static SymbolicExpression Number(long value) => new(Expression.Integer(value));

    /// <summary>
    /// An exact number: the shortest decimal that round-trips to <paramref name="value"/>, so 0.1 is
    /// exactly one tenth. NaN and infinities become approximations.
    /// </summary>
    public static SymbolicExpression Number(double value)
    {
        if (!double.IsFinite(value)) return Real(value);
        (BigInteger n, BigInteger d) = Expression.DecimalRational(value);
        return new(Expression.NewNumber(n, d));
    }

    /// <summary>An approximate (floating point) number.</summary>
    public static SymbolicExpression Real(double value) => new(Expression.NewApproximation(value));

    public static implicit operator SymbolicExpression(int value) => Number(value);
    public static implicit operator SymbolicExpression(double value) => Number(value);

    public static SymbolicExpression Sum(IEnumerable<SymbolicExpression> terms)
        => new(Expression.NewSum(ListModule.OfSeq(terms.Select(t => t.Expression))));

    public SymbolicExpression Add(SymbolicExpression other) => Sum([this, other]);

    public SymbolicExpression Subtract(SymbolicExpression other) => Sum([this, other.Negate()]);

    public SymbolicExpression Multiply(SymbolicExpression other)
        => new(Expression.NewProduct(ListModule.OfSeq([Expression, other.Expression])));

    public SymbolicExpression Divide(SymbolicExpression other)
        => Multiply(new(Expression.NewPower(other.Expression, Expression.Integer(-1))));

    public SymbolicExpression Pow(SymbolicExpression exponent) => new(Expression.NewPower(Expression, exponent.Expression));

    public SymbolicExpression Negate() => new(Expression.NewProduct(ListModule.OfSeq([Expression.Integer(-1), Expression])));

    public SymbolicExpression Exp() => new(Expression.NewExp(Expression));

    /// <summary>The natural logarithm.</summary>
    public SymbolicExpression Ln() => new(Expression.NewLn(Expression));

    /// <summary>
    /// Multiplies out products and integer powers of sums, collects like terms and brings the sum
    /// over one denominator, until nothing changes. exp, log and other powers are kept as opaque
    /// factors, with their arguments expanded.
    /// </summary>
    public SymbolicExpression RationalExpand()
    {
        Expression last, next = Expression;
        do (last, next) = (next, Algebra.OverOneDenominator(Algebra.Expand(next)));
        while (next.ToString() != last.ToString());
        return new(next);
    }

    /// <summary>The value, each variable taken from <paramref name="values"/>.</summary>
    /// <exception cref="KeyNotFoundException">A variable has no value.</exception>
    public FloatingPoint Evaluate(IDictionary<string, FloatingPoint> values) => new(Expression.Evaluate(values));

    /// <inheritdoc cref="MathNet.Symbolics.Expression.ToString"/>
    public override string ToString() => Expression.ToString();
}
