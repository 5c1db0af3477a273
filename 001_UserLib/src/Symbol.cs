/*
 * Is a named reference whose behavior comes from an Equation that Model.DefineAllSymbols binds
 * later to a parameter or to a convenience function's expression. Lines records where the name
 * appears, for undefined-symbol messages.
 */
using System.Collections.Generic;

namespace UserLib
{
    public class Symbol : IEquation
    {
        public string Name { get; set; }
        public IEquation Equation { get; set; }
        public List<int> Lines { get; set; }


        public Symbol()
        {
            Lines = new List<int>();
        }

        /// <summary>
        /// Every delegating member except Uses dereferences Equation, so the symbol must be bound
        /// before it is evaluated.
        /// </summary>
        public void CollectFactors(HashSet<string> factors)
        {
            Equation.CollectFactors(factors);
        }

        public bool DerivativeAvailable()
        {
            return Equation.DerivativeAvailable();
        }

        public double Evaluate(double[] parameters)
        {
            return Equation.Evaluate(parameters);
        }

        public double EvaluateDerivative(double[] parameters, string parameterName)
        {
            return Equation.EvaluateDerivative(parameters, parameterName);
        }

        /// <summary>
        /// Returns true when the name matches and otherwise asks the bound equation; an unbound
        /// symbol answers only for its own name.
        /// </summary>
        public bool Uses(string symbolName)
        {
            if (Name == symbolName)
            {
                return true;
            }
            else
            {
                if(Equation == null)
                {
                    return false;
                }
                else
                {
                    return Equation.Uses(symbolName);
                }                
            }            
        }

        public bool UsesParameters()
        {
            return Equation.UsesParameters();
        }

        /// <summary>
        /// Returns only the name, so an enclosing expression prints symbol names rather than their
        /// expansions, e.g. "(x) * (y)".
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
