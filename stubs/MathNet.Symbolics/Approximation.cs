// Stands in for MathNet.Symbolics' Approximation: an inexact (floating point) real number.
namespace MathNet.Symbolics;

public sealed class Approximation(double value)
{
    public double RealValue { get; } = value;

    public static implicit operator Approximation(double value) => new(value);

    public override string ToString() => RealValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
}
