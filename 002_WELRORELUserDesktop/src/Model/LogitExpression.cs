/*
 * A one-argument function node named "logit"; FunctionExpression supplies its text and offsets,
 * and visitors get their own overload.
 */
namespace WELROREL.User.Desktop.Model;

public record LogitExpression(string NameTrivia, string ArgumentLeadingTrivia, TermExpression Argument, string TrailingTrivia)
    : FunctionExpression("logit", NameTrivia, ArgumentLeadingTrivia, Argument, TrailingTrivia)
{
    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => base.ToString();
}
