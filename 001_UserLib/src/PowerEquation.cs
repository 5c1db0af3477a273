/*
 * Represents Lhs raised to Rhs and differentiates by the power rule or the exponential rule,
 * depending on which side uses parameters.
 */
using System;
using System.Collections.Generic;

namespace UserLib
{
    public class PowerEquation : BinaryEquation
    {
        public PowerEquation(IEquation lhs, IEquation rhs) : base(lhs, rhs)
        {
        }

        public override double Evaluate(double[] parameters)
        {
            return Math.Pow(Lhs.Evaluate(parameters), Rhs.Evaluate(parameters));
        }

        /// <summary>
        /// Uses the power rule when only the base uses parameters: x^2 at x=3 gives 2*3^1*1 = 6.
        /// Uses the exponential rule when only the exponent does: 2^x at x=1 gives 2*ln 2*1, about
        /// 1.386. Math.Log returns NaN for a negative base. Throws if both sides use parameters;
        /// returns 0 if neither does.
        /// </summary>
        public override double EvaluateDerivative(double[] parameters, string parameterName)
        {
            if (Lhs.UsesParameters() && Rhs.UsesParameters()) throw new Exception("Not valid");

            if (Lhs.UsesParameters())
            {
                return Rhs.Evaluate(parameters)
                    * Math.Pow(Lhs.Evaluate(parameters), (Rhs.Evaluate(parameters) - 1))
                    * Lhs.EvaluateDerivative(parameters, parameterName);
            }
            else if (Rhs.UsesParameters())
            {
                return Evaluate(parameters)
                    * Math.Log(Lhs.Evaluate(parameters))
                    * Rhs.EvaluateDerivative(parameters, parameterName);
            }
            else return 0;
        }

        /// <summary>
        /// False in exactly the case where EvaluateDerivative would throw, or when either side
        /// lacks a derivative.
        /// </summary>
        public override bool DerivativeAvailable()
        {
            return Lhs.DerivativeAvailable() && Rhs.DerivativeAvailable() && !(Lhs.UsesParameters() && Rhs.UsesParameters());
        }

        /// <summary>
        /// Adds the whole power as one factor instead of recursing into its sides.
        /// </summary>
        public override void CollectFactors(HashSet<string> factors)
        {
            factors.Add(ToString());
        }

        public override string ToString()
        {
            return $"({Lhs.ToString()}) ^ ({Rhs.ToString()})";
        }
    }
}
