/*
 * Symbolic expression helpers. They expand an expression rationally, turn top-level sum terms that
 * carry a near-zero approximation into zero, and expand again. IsOne uses this to test whether an
 * expression evaluates to exactly 1.
 */
using MathNet.Numerics;
using MathNet.Symbolics;
using Microsoft.FSharp.Collections;

using Expression = MathNet.Symbolics.Expression;

namespace WELROREL.User.Desktop.Extensions;

public static class SymbolicExpressionExtensions
{
    public static SymbolicExpression ExpandAndSimplify(this SymbolicExpression self)
    {
        return new SymbolicExpression(RemoveEpsilonProducts(self.RationalExpand().Expression)).RationalExpand();
    }
    
    public static bool IsOne(this SymbolicExpression self)
    {
        try
        {
            // No variable values are supplied, so an expression with free symbols makes Evaluate
            // throw.
            FloatingPoint value = self.ExpandAndSimplify().Evaluate(new Dictionary<string, FloatingPoint>());
            return value.IsReal && value.RealValue == 1;
        }
        catch
        {
            // Any exception counts as "not one" instead of propagating.
            return false;
        }
    }
    
    /// <summary>
    /// Only a top-level sum is walked term by term; products nested deeper are left unchanged.
    /// </summary>
    private static Expression RemoveEpsilonProducts(Expression expression)
    {
        if (expression is Expression.Sum sum)
        {
            return Expression.NewSum(ListModule.OfSeq(sum.Item.Select(x => RemoveEpsilonProducts(x))));
        }

        // Only the first approximation factor in a product is tested.
        if (expression is Expression.Product product && product.Item.OfType<Expression.Approximation>().FirstOrDefault() is { } approximation)
        {
            // Strict comparisons leave exact zero alone; any nonzero value within machine epsilon
            // of zero qualifies.
            if ((approximation.Item.RealValue > 0 && approximation.Item.RealValue <= Precision.MachineEpsilon)
                || (approximation.Item.RealValue < 0 && approximation.Item.RealValue >= -Precision.MachineEpsilon))
            {
                return Expression.NewApproximation((MathNet.Symbolics.Approximation)0f);
            }
        }
        
        return expression;
    }
}
