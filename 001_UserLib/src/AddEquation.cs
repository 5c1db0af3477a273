/*
 * Represents the sum of two sub-expressions. Evaluation and differentiation recurse into both
 * operands and add the results, and the text form wraps each operand in parentheses.
 */
using System.Collections.Generic;

namespace UserLib
{
    /// <summary>
    /// Adds two numbers together
    /// </summary>
    public class AddEquation : BinaryEquation
    {
        public AddEquation(IEquation lhs, IEquation rhs) : base(lhs, rhs)
        {
        }

        /// <summary>
        /// Adds the whole sum's text as one factor instead of recursing into the operands, so a sum
        /// counts as a single column in the dimension calculation.
        /// </summary>
        public override void CollectFactors(HashSet<string> factors)
        {
            factors.Add(ToString());
        }

        public override double Evaluate(double[] parameters)
        {
            double lhsValue = Lhs.Evaluate(parameters);
            double rhsValue = Rhs.Evaluate(parameters);
            return lhsValue + rhsValue;
        }

        public override double EvaluateDerivative(double[] parameters, string parameterName)
        {
            return Lhs.EvaluateDerivative(parameters, parameterName) 
                   + Rhs.EvaluateDerivative(parameters, parameterName);
        }

        public override string ToString()
        {
            return $"({Lhs.ToString()}) + ({Rhs.ToString()})";
        }
    }
}
