/*
 * Abstract base for single-operand operator nodes, carrying the OperatorTrivia text.
 */
namespace WELROREL.User.Desktop.Model
{
    public abstract record UnaryOperationExpression(string OperatorTrivia) : TermExpression;
}
