/*
 * Expression node for the natural logarithm of its operand, using Math.Log, with derivative u'/u
 * by the chain rule.
 */
namespace UserLib;

public class LogEquation : IEquation
{
    private IEquation operand;

    public LogEquation(IEquation operand)
    {
        this.operand = operand;
    }

    public void CollectFactors(HashSet<string> factors)
    {
        factors.Add(ToString());
    }

    public bool DerivativeAvailable()
    {
        return operand.DerivativeAvailable();
    }

    public double Evaluate(double[] parameters)
    {
        return Math.Log(operand.Evaluate(parameters));
    }

    public double EvaluateDerivative(double[] parameters, string parameterName)
    {
        // A zero operand yields an infinite or NaN result rather than an exception, since double
        // division does not throw.
        return 1.0 / (operand.Evaluate(parameters)) * operand.EvaluateDerivative(parameters, parameterName);
    }

    public bool Uses(string symbolName)
    {
        return operand.Uses(symbolName);
    }

    public bool UsesParameters()
    {
        return operand.UsesParameters();
    }

    public override string ToString()
    {
        return "log(" + operand.ToString() + ")";
    }
}
