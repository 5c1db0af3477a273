/*
 * Expression node for e raised to its operand. It evaluates with Math.Exp and differentiates by
 * the chain rule as exp(u) times the operand's derivative.
 */
namespace UserLib;

public class ExponentialEquation : IEquation
{
    private IEquation operand;

    public ExponentialEquation(IEquation operand)
    {
        this.operand = operand;
    }

    public void CollectFactors(HashSet<string> factors)
    {
        // The whole node is recorded as one factor by its text, without descending into the
        // operand.
        factors.Add(ToString());
    }

    public bool DerivativeAvailable()
    {
        return operand.DerivativeAvailable();
    }

    public double Evaluate(double[] parameters)
    {
        return Math.Exp(operand.Evaluate(parameters));
    }

    public double EvaluateDerivative(double[] parameters, string parameterName)
    {
        return Evaluate(parameters) * operand.EvaluateDerivative(parameters, parameterName);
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
        return "exp(" + operand.ToString() + ")";
    }
}
