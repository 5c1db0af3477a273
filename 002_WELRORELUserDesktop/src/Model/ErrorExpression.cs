/*
 * Empty abstract record deriving from TermExpression; it adds no members.
 */
namespace WELROREL.User.Desktop.Model;

public abstract record ErrorExpression : TermExpression
{
}
