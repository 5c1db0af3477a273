// Stands in for MathNet.Symbolics' FloatingPoint: the numeric value an expression evaluates to.
namespace MathNet.Symbolics;

public sealed class FloatingPoint(double value)
{
    public double RealValue { get; } = value;

    /// <summary>False for NaN, which here stands for results that are not real (such as log of a negative).</summary>
    public bool IsReal => !double.IsNaN(RealValue);

    public static FloatingPoint Real(double value) => new(value);

    public static implicit operator FloatingPoint(double value) => new(value);

    public override string ToString() => RealValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
