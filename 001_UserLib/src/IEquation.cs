/*
 * Defines the expression-tree contract: a value and a partial derivative at a parameter vector,
 * tests for symbol use, and factor collection.
 */
using System.Collections.Generic;

namespace UserLib
{
    public interface IEquation
    {        
        double Evaluate(double[] parameters);
        double EvaluateDerivative(double[] parameters, string parameterName);
        bool Uses(string symbolName);
        bool UsesParameters();
        bool DerivativeAvailable();
        void CollectFactors(HashSet<string> factors);        
    }
}
