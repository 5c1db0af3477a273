
/*
 * Walks an expression tree by double dispatch: each node's Visit calls back the overload for its
 * concrete type here. Each public overload first calls the protected overload for the node's
 * category: binary, unary, function or error. That call reaches Visit(TermExpression), and only
 * then does the overload descend into the node's children. A subclass can therefore handle a whole
 * category by overriding one protected method, or a single node kind by overriding its public one.
 * Nodes are seen before their children.
 */
namespace WELROREL.User.Desktop.Model;

public abstract class ExpressionVisitor : IExpressionVisitor
{
    /// <summary>
    /// Category call first, then Left before Right. The other binary overloads below repeat this
    /// order. An override that does not call base stops the descent into both operands.
    /// </summary>
    public virtual void Visit(AddExpression expression)
    {
        Visit((BinaryOperationExpression)expression);
        expression.Left.Visit(this);
        expression.Right.Visit(this);
    }

    public virtual void Visit<T>(ConvenienceFunctionExpression<T> expression)
        => Visit((TermExpression)expression);

    public virtual void Visit(DivideExpression expression)
    {
        Visit((BinaryOperationExpression)expression);
        expression.Left.Visit(this);
        expression.Right.Visit(this);
    }

    /// <summary>
    /// Children are visited in list order after the group itself is reported as an error.
    /// </summary>
    public virtual void Visit(ErrorGroupExpression expression)
    {
        Visit((ErrorExpression)expression);
        foreach (var subexpr in expression.Expressions)
        {
            subexpr.Visit(this);
        }
    }

    public virtual void Visit(ExponentialExpression expression)
    {
        Visit((FunctionExpression)expression);
        expression.Argument.Visit(this);
    }

    /// <summary>
    /// Error nodes that wrap an incomplete child still descend into it, so visitors see terms
    /// inside malformed text.
    /// </summary>
    public virtual void Visit(FunctionMissingClosingParenthesisExpression expression)
    {
        Visit((ErrorExpression)expression);
        expression.IncompleteArgument.Visit(this);
    }

    public virtual void Visit<T>(LiteralExpression<T> expression)
        => Visit((TermExpression)expression);

    public virtual void Visit(LogarithmExpression expression)
    {
        Visit((FunctionExpression)expression);
        expression.Argument.Visit(this);
    }

    public virtual void Visit(LogitExpression expression)
    {
        Visit((FunctionExpression)expression);
        expression.Argument.Visit(this);
    }

    public virtual void Visit(MissingClosingParenthesisExpression expression)
    {
        Visit((ErrorExpression)expression);
        expression.IncompleteExpression.Visit(this);
    }

    public virtual void Visit(MissingOperandExpression expression)
        => Visit((ErrorExpression)expression);

    public virtual void Visit(MultiplyExpression expression)
    {
        Visit((BinaryOperationExpression)expression);
        expression.Left.Visit(this);
        expression.Right.Visit(this);
    }

    public virtual void Visit(NaturalNumberExpression expression)
        => Visit((TermExpression)expression);

    public virtual void Visit(NegateExpression expression)
    {
        Visit((UnaryOperationExpression)expression);
        expression.Operand.Visit(this);
    }

    public virtual void Visit<T>(ParameterExpression<T> expression)
        => Visit((TermExpression)expression);

    /// <summary>
    /// Parentheses have no category of their own, so the node goes straight to the term handler
    /// before its inner expression.
    /// </summary>
    public virtual void Visit(ParentheticalExpression expression)
    {
        Visit((TermExpression)expression);
        expression.Expression.Visit(this);
    }

    public virtual void Visit(PowerExpression expression)
    {
        Visit((BinaryOperationExpression)expression);
        expression.Left.Visit(this);
        expression.Right.Visit(this);
    }

    public virtual void Visit(SubtractExpression expression)
    {
        Visit((BinaryOperationExpression)expression);
        expression.Left.Visit(this);
        expression.Right.Visit(this);
    }

    public virtual void Visit(UnknownFunctionExpression expression)
    {
        Visit((ErrorExpression)expression);
        expression.Argument.Visit(this);
    }

    public virtual void Visit(UnknownSymbolExpression expression)
        => Visit((ErrorExpression)expression);

    public virtual void Visit(UnknownTokenExpression expression)
        => Visit((ErrorExpression)expression);

    /// <summary>
    /// These protected category hooks all end at Visit(TermExpression), which does nothing.
    /// Overriding that one method observes every node.
    /// </summary>
    protected virtual void Visit(UnaryOperationExpression expression)
        => Visit((TermExpression)expression);

    protected virtual void Visit(BinaryOperationExpression expression)
        => Visit((TermExpression)expression);

    protected virtual void Visit(FunctionExpression expression)
        => Visit((TermExpression)expression);

    protected virtual void Visit(ErrorExpression expression)
        => Visit((TermExpression)expression);

    protected virtual void Visit(TermExpression expression)
    {
    }
}
