/*
 * Builds an exp(...) call on FunctionExpression with the name fixed to "exp". Visit sends visitors
 * to their ExponentialExpression overload.
 */
namespace WELROREL.User.Desktop.Model;

public record ExponentialExpression(
    string NameTrivia,
    string ArgumentLeadingTrivia,
    TermExpression Argument,
    string TrailingTrivia)
    : FunctionExpression("exp", NameTrivia, ArgumentLeadingTrivia, Argument, TrailingTrivia)
{
    public override void Visit(IExpressionVisitor visitor)
        => visitor.Visit(this);

    /// <summary>
    /// Keeps FunctionExpression's source-text form instead of the member listing a record would
    /// otherwise generate.
    /// </summary>
    public override string ToString() => base.ToString();
}
