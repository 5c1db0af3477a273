/*
 * Subtraction node of the expression tree: it dispatches to the visitor's subtraction overload and
 * prints its operands around a minus sign through the shared ToString(string).
 */
using System.Diagnostics.CodeAnalysis;

namespace WELROREL.User.Desktop.Model
{
    [ExcludeFromCodeCoverage]
    public record SubtractExpression(TermExpression Left, TermExpression Right, string OperatorTrivia) : BinaryOperationExpression(Left, Right, OperatorTrivia)
    {
        public override void Visit(IExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override string ToString()
        {
            return ToString("-");
        }
    }
}
