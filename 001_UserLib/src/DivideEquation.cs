/*
 * Represents a quotient of two sub-expressions, evaluated by recursion into both operands and
 * differentiated by the quotient rule.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class DivideEquation : BinaryEquation
    {
        public DivideEquation(IEquation lhs, IEquation rhs) : base(lhs, rhs)
        {
        }

        public override void CollectFactors(HashSet<string> factors)
        {
            factors.Add(ToString());
        }

        public override double Evaluate(double[] parameters)
        {
            double lhsValue = Lhs.Evaluate(parameters);
            double rhsValue = Rhs.Evaluate(parameters);
            return lhsValue / rhsValue;
        }

        /// <summary>
        /// Quotient rule (b·a' − a·b')/b², where a and b are the operand values and a', b' their
        /// derivatives: with a = 3, b = 2, a' = 1 and b' = 0 the result is (2 − 0)/4 = 0.5.
        /// </summary>
        public override double EvaluateDerivative(double[] parameters, string symbol)
        {
            double lhsValue = Lhs.Evaluate(parameters);
            double rhsValue = Rhs.Evaluate(parameters);
            return (rhsValue * Lhs.EvaluateDerivative(parameters, symbol) - lhsValue * Rhs.EvaluateDerivative(parameters, symbol)) / (rhsValue*rhsValue);
        }

        public override string ToString()
        {
            return $"({Lhs.ToString()}) / ({Rhs.ToString()})";
        }
    }
}
