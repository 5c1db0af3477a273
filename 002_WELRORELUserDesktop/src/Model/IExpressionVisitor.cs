/*
 * Declares a double-dispatch visitor over the model's expression tree. It covers the well-formed
 * operators, literals, parameters and convenience functions. It also covers error nodes for a
 * missing operand, a missing closing parenthesis, and an unknown token, symbol or function. An
 * implementer must handle every case, because no overload has a default body. The three generic
 * overloads accept literal, parameter and convenience-function nodes for any type argument T.
 */
namespace WELROREL.User.Desktop.Model;

/// <summary>
/// One Visit overload per concrete expression node; each node's Visit calls the overload for its
/// own type.
/// </summary>
public interface IExpressionVisitor
{
    void Visit(AddExpression expression);
    void Visit<T>(ConvenienceFunctionExpression<T> expression);
    void Visit(DivideExpression expression);
    void Visit(ErrorGroupExpression expression);
    void Visit(ExponentialExpression expression);
    void Visit(FunctionMissingClosingParenthesisExpression expression);
    void Visit<T>(LiteralExpression<T> expression);
    void Visit(LogarithmExpression expression);
    void Visit(LogitExpression expression);
    void Visit(MissingClosingParenthesisExpression expression);
    void Visit(MissingOperandExpression expression);
    void Visit(MultiplyExpression expression);
    void Visit(NaturalNumberExpression expression);
    void Visit(NegateExpression expression);
    void Visit<T>(ParameterExpression<T> expression);
    void Visit(ParentheticalExpression expression);
    void Visit(PowerExpression expression);
    void Visit(SubtractExpression expression);
    void Visit(UnknownFunctionExpression expression);
    void Visit(UnknownSymbolExpression expression);
    void Visit(UnknownTokenExpression expression);
}
