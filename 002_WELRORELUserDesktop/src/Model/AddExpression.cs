/*
 * Addition node of the expression tree: prints its two operands around a plus sign and hands
 * itself to the visitor's matching overload.
 */
using System.Text;

namespace WELROREL.User.Desktop.Model;

public record AddExpression(TermExpression Left, TermExpression Right, string OperatorTrivia)
    : BinaryOperationExpression(Left, Right, OperatorTrivia)
{
    public override string ToString() => ToString("+");

    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);
}
