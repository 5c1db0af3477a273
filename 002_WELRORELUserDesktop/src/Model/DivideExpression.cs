/*
 * Division node of the expression tree: prints its two operands around a slash and hands itself to
 * the visitor's matching overload.
 */
using System.Text;

namespace WELROREL.User.Desktop.Model;

public record DivideExpression(TermExpression Left, TermExpression Right, string OperatorTrivia)
    : BinaryOperationExpression(Left, Right, OperatorTrivia)
{
    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => ToString("/");

    protected override bool PrintMembers(StringBuilder builder) => base.PrintMembers(builder);
}
