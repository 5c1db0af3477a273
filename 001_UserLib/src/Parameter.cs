/*
 * Is the leaf expression for one model parameter, reading its value from the parameter vector at
 * its own Index.
 */
using System;
using System.Collections.Generic;

namespace UserLib
{
    public class Parameter : IEquation
    {
        public string Name { get; set; }
        public int Index { get; set; }

        public double Seed { get; set; }

        public Parameter(string name, int index)
        {
            Name = name;
            Index = index;
        }

        /// <summary>
        /// Index must lie within the vector; Model assigns indices 0 to n-1 in declaration order.
        /// </summary>
        public double Evaluate(double[] parameters)
        {
            return parameters[Index];
        }

        /// <summary>
        /// The derivative with respect to itself is 1 and with respect to any other name is 0,
        /// matched by exact name.
        /// </summary>
        public double EvaluateDerivative(double[] parameters, string parameterName)
        {
            if (parameterName != Name) return 0;

            return 1;
        }

        public bool Uses(string symbolName)
        {
            return symbolName == Name;
        }

        /// <summary>
        /// Always reports that it uses parameters, which PowerEquation checks when it chooses a
        /// derivative rule.
        /// </summary>
        public bool UsesParameters()
        {
            return true;
        }

        public bool DerivativeAvailable()
        {
            return true;
        }

        public void CollectFactors(HashSet<string> factors)
        {
            factors.Add(ToString());
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
