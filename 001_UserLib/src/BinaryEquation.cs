using System.Collections.Generic;

namespace UserLib
{
    /// <summary>
    /// The superclass of all binary operations.  It holds the two operands, Lhs and Rhs, each an operand or the
    /// result of an operation.  Subclasses provide the operation on Lhs and Rhs.
    /// </summary>
    public abstract class BinaryEquation : IEquation
    {
        protected IEquation Lhs;      
        protected IEquation Rhs;      

        public abstract double Evaluate(double[] parameters);

        public abstract void CollectFactors(HashSet<string> factors);
        public abstract double EvaluateDerivative(double[] parameters, string parameterName);

        /// <summary>
        /// Constructors create a Node with both children filled.
        /// </summary>
        /// <param name="lhs">First child</param>
        /// <param name="rhs">Second child</param>
        public BinaryEquation(IEquation lhs, IEquation rhs)
        {
            Lhs = lhs;
            Rhs = rhs;
        }

        /// <summary>
        /// A derivative is available only when both operands provide one.
        /// </summary>
        public virtual bool DerivativeAvailable()
        {
            return Lhs.DerivativeAvailable() && Rhs.DerivativeAvailable();
        }

        /// <summary>
        /// True if either operand refers to the symbol.
        /// </summary>
        public bool Uses(string symbolName)
        {
            return Lhs.Uses(symbolName) || Rhs.Uses(symbolName);
        }

        public bool UsesParameters()
        {
            return Lhs.UsesParameters() || Rhs.UsesParameters();
        }
    }
}
