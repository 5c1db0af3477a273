/*
 * Represents Lhs minus Rhs, whose derivative is the difference of the two sides' derivatives.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class SubtractEquation : BinaryEquation
    {
        public SubtractEquation(IEquation lhs, IEquation rhs) : base(lhs, rhs)
        {
        }

        /// <summary>
        /// Adds the whole difference as a single factor string, such as "(a) - (b)", rather than
        /// the factors of its sides.
        /// </summary>
        public override void CollectFactors(HashSet<string> factors)
        {
            factors.Add(ToString());
        }

        public override double Evaluate(double[] parameters)
        {
            
            double lhs = Lhs.Evaluate(parameters);
            double rhs = Rhs.Evaluate(parameters);

            return lhs - rhs;
        }

        public override double EvaluateDerivative(double[] parameters, string parameterName)
        {
            return Lhs.EvaluateDerivative(parameters, parameterName) - Rhs.EvaluateDerivative(parameters, parameterName);
        }

        public override string ToString()
        {
            return $"({Lhs.ToString()}) - ({Rhs.ToString()})";
        }
    }
}
