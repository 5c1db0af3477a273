/*
 * Binary product node; BinaryOperationExpression renders Left, "*" and Right, and visitors get a
 * MultiplyExpression overload.
 */
namespace WELROREL.User.Desktop.Model;

public record MultiplyExpression(TermExpression Left, TermExpression Right, string OperatorTrivia)
    : BinaryOperationExpression(Left, Right, OperatorTrivia)
{
    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => ToString("*");
}
