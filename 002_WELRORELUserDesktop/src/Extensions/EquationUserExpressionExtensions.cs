/*
 * Renders a user expression tree as flat formula text by visiting each node and appending to one
 * StringBuilder. ToEquationString creates a fresh visitor on each call, passes it to the tree's
 * Visit, and returns the built text. Binary operators are written infix with spaces and no added
 * parentheses, so grouping appears only where the tree holds a ParentheticalExpression or a
 * function call. Nodes for parse problems throw NotImplementedException, so only trees free of
 * them render.
 */
using WELROREL.User.Desktop.Model;
using System;
using System.Text;

namespace WELROREL.User.Desktop.Extensions;

public static class EquationUserExpressionExtensions
{
    private class EquationBuilderVisitor : IExpressionVisitor
    {
        public StringBuilder EquationStringBuilder { get; } = new();

        /// <summary>
        /// Writes the left operand, then " + ", then the right operand. A literal 2 added to a
        /// parameter a times a literal 3 renders as "2 + a * 3".
        /// </summary>
        public void Visit(AddExpression expression)
        {
            expression.Left.Visit(this);

            _ = EquationStringBuilder.Append(" + ");

            expression.Right.Visit(this);
        }

        public void Visit<T>(ConvenienceFunctionExpression<T> expression)
        {
            _ = EquationStringBuilder.Append(expression.GetName(expression.ConvenienceFunction));
        }

        public void Visit(DivideExpression expression)
        {
            expression.Left.Visit(this);

            _ = EquationStringBuilder.Append(" / ");

            expression.Right.Visit(this);
        }

        public void Visit(ErrorGroupExpression expression) => throw new NotImplementedException();

        public void Visit(ExponentialExpression expression)
        {
            _ = EquationStringBuilder.Append("exp(");

            expression.Argument.Visit(this);

            _ = EquationStringBuilder.Append(')');
        }

        public void Visit(FunctionMissingClosingParenthesisExpression expression) => throw new NotImplementedException();

        public void Visit<T>(LiteralExpression<T> expression)
        {
            _ = EquationStringBuilder.Append(expression.Value);
        }

        public void Visit(LogarithmExpression expression)
        {
            _ = EquationStringBuilder.Append("log(");

            expression.Argument.Visit(this);

            _ = EquationStringBuilder.Append(')');
        }

        /// <summary>
        /// Expands logit into its log-ratio form and visits the argument twice. Argument p renders
        /// as "log((p)/(1 - (p)))".
        /// </summary>
        public void Visit(LogitExpression expression)
        {
            _ = EquationStringBuilder.Append("log((");

            expression.Argument.Visit(this);

            _ = EquationStringBuilder.Append(")/(1 - (");

            expression.Argument.Visit(this);

            _ = EquationStringBuilder.Append(")))");
        }

        public void Visit(MissingClosingParenthesisExpression expression) => throw new NotImplementedException();

        public void Visit(MissingOperandExpression expression) => throw new NotImplementedException();

        public void Visit(MultiplyExpression expression)
        {
            expression.Left.Visit(this);

            _ = EquationStringBuilder.Append(" * ");

            expression.Right.Visit(this);
        }

        public void Visit(NaturalNumberExpression expression)
        {
            _ = EquationStringBuilder.Append('e');
        }

        /// <summary>
        /// The leading " - " carries spaces on both sides. Negating x gives " - x", and a negation
        /// right of a multiply renders as "a *  - x".
        /// </summary>
        public void Visit(NegateExpression expression)
        {
            _ = EquationStringBuilder.Append(" - ");

            expression.Operand.Visit(this);
        }

        public void Visit<T>(ParameterExpression<T> expression)
        {
            _ = EquationStringBuilder.Append(expression.GetName(expression.Parameter));
        }

        /// <summary>
        /// Keeps the grouping the user wrote, which the binary visitors rely on because they add no
        /// parentheses themselves.
        /// </summary>
        public void Visit(ParentheticalExpression expression)
        {
            _ = EquationStringBuilder.Append('(');

            expression.Expression.Visit(this);

            _ = EquationStringBuilder.Append(')');
        }

        public void Visit(PowerExpression expression)
        {
            expression.Left.Visit(this);

            _ = EquationStringBuilder.Append(" ^ ");

            expression.Right.Visit(this);
        }

        public void Visit(SubtractExpression expression)
        {
            expression.Left.Visit(this);

            _ = EquationStringBuilder.Append(" - ");

            expression.Right.Visit(this);
        }

        public void Visit(UnknownFunctionExpression expression) => throw new NotImplementedException();

        public void Visit(UnknownSymbolExpression expression) => throw new NotImplementedException();

        public void Visit(UnknownTokenExpression expression) => throw new NotImplementedException();
    }

    public static string ToEquationString(this UserExpression self)
    {
        var visitor = new EquationBuilderVisitor();

        self.Visit(visitor);

        return visitor.EquationStringBuilder.ToString();
    }
}
