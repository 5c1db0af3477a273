/*
 * Constant leaf of an equation tree: it returns its stored value, has derivative 0 for every
 * parameter, uses no symbols and adds no factors.
 */
namespace UserLib;

public class Literal : IEquation
{
    private double value;

    public Literal(double value)
    {
        this.value = value;
    }

    public void CollectFactors(HashSet<string> factors)
    {
    }

    public bool DerivativeAvailable()
    {
        return true;
    }

    public double Evaluate(double[] parameters)
    {
        return value;
    }

    public double EvaluateDerivative(double[] parameters, string symbol)
    {
        return 0.0;
    }

    public bool Uses(string symbol)
    {
        return false;
    }

    public bool UsesParameters()
    {
        return false;
    }

    public override string ToString()
    {
        // double.ToString formats with the current culture.
        return value.ToString();
    }
}
