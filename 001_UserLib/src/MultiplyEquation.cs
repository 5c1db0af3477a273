/*
 * Represents the product of two subexpressions, with its value, its product-rule derivative and
 * its flattened factors.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class MultiplyEquation : BinaryEquation
    {
        public MultiplyEquation(IEquation lhs, IEquation rhs) : base(lhs, rhs)
        {            
        }

        /// <summary>
        /// Recurses into both sides, so (a*b)*c yields a, b and c. An operand that is not a
        /// product, such as (a)-(b), adds itself as one string.
        /// </summary>
        public override void CollectFactors(HashSet<string> factors)
        {
            Lhs.CollectFactors(factors);
            Rhs.CollectFactors(factors);
        }

        public override double Evaluate(double[] parameters)
        {
           
                double lhs = Lhs.Evaluate(parameters);
                double rhs = Rhs.Evaluate(parameters);

                return lhs * rhs;
            
        }

        /// <summary>
        /// Applies the product rule; at x=2, x times a constant 3 gives 2*0 + 3*1 = 3.
        /// </summary>
        public override double EvaluateDerivative(double[] parameters, string symbol)
        {
            return Lhs.Evaluate(parameters) * Rhs.EvaluateDerivative(parameters, symbol)
                + Rhs.Evaluate(parameters) * Lhs.EvaluateDerivative(parameters, symbol);
        }

        public override string ToString()
        {
            return $"({Lhs.ToString()}) * ({Rhs.ToString()})";
        }
    }
}
