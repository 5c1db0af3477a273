/*
 * A one-argument function node named "log"; FunctionExpression supplies its text and offsets, and
 * visitors get their own overload.
 */
namespace WELROREL.User.Desktop.Model;

public record LogarithmExpression(string NameTrivia, string ArgumentLeadingTrivia, TermExpression Argument, string TrailingTrivia)
    : FunctionExpression("log", NameTrivia, ArgumentLeadingTrivia, Argument, TrailingTrivia)
{
    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => base.ToString();
}
