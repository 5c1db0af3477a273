/*
 * Walks a parsed user expression and turns each error node it meets into a
 * WorkspaceValidationIssue, which it passes to the supplied callback. Every issue carries the
 * source, name and target given at construction, plus a start index, and usually a length, taken
 * from the defining expression. Unknown tokens, symbols and functions, unclosed and empty
 * parentheses, missing operands and missing function arguments each produce their own issue kind.
 */
using WELROREL.User.Desktop.Model;

namespace WELROREL.User.Desktop.Adapters;

public class IssueGeneratingVisitor : ExpressionVisitor
{
    /// <summary>
    /// Fixed context copied into every issue this visitor reports.
    /// </summary>
    private IDocumentSource source;
    private string name;
    private string target;
    /// <summary>
    /// Used only to map a node back to its span in the source text.
    /// </summary>
    private UserExpression definitionExpression;
    private Action<WorkspaceValidationIssue> addIssue;

    public IssueGeneratingVisitor(IDocumentSource source, string name, string target, UserExpression definitionExpression, Action<WorkspaceValidationIssue> addIssue)
    {
        this.source = source;
        this.name = name;
        this.target = target;
        this.definitionExpression = definitionExpression;
        this.addIssue = addIssue;
    }

    public override void Visit(UnknownTokenExpression expression)
    {
        definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
        addIssue(WorkspaceValidationIssue.UnknownTokenInExpression(source, name, target, startIndex, length, expression.Token));
    }

    public override void Visit(UnknownSymbolExpression expression)
    {
        definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
        addIssue(WorkspaceValidationIssue.UnknownSymbolInExpression(source, name, target, startIndex, length, expression.Symbol));
    }

    public override void Visit(UnknownFunctionExpression expression)
    {
        definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
        addIssue(WorkspaceValidationIssue.UnknownFunctionInExpression(source, name, target, startIndex, length, expression.Name));
        // An unknown function whose argument is missing reports two issues, both at the function's
        // span.
        if (expression.Argument is MissingOperandExpression)
        {
            addIssue(WorkspaceValidationIssue.MissingFunctionArgumentInExpression(source, name, target, startIndex, length, expression.Name));
        }
    }

    public override void Visit(MissingClosingParenthesisExpression expression)
    {
        definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
        addIssue(WorkspaceValidationIssue.MissingClosingParenthesisInExpression(source, name, target, startIndex, length));
    }

    /// <summary>
    /// Reported as the same issue kind as an unclosed plain parenthesis.
    /// </summary>
    public override void Visit(FunctionMissingClosingParenthesisExpression expression)
    {
        definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
        addIssue(WorkspaceValidationIssue.MissingClosingParenthesisInExpression(source, name, target, startIndex, length));
    }

    public override void Visit(ErrorGroupExpression expression)
    {
        // Checks adjacent pairs: two neighbouring expressions that are not errors mean an operator
        // is missing between them. For "a b" the issue is placed at the start of b. Each
        // expression, the first one too, is visited once, so its own issues are reported.
        expression.Expressions[0].Visit(this);
        // Index 0 is visited first, so the group is assumed to have at least one member. In [a,
        // error, b] neither pair is free of errors on both sides, so no missing-operator issue is
        // added.
        for (var i = 0; i < expression.Expressions.Count - 1; i++)
        {
            if ((expression.Expressions[i] is not ErrorExpression) && (expression.Expressions[i + 1] is not ErrorExpression))
            {
                // Only the start index is used; the message names both neighbours by their text.
                definitionExpression.TryGetSpan(expression.Expressions[i + 1], out var startIndex, out _);
                addIssue(WorkspaceValidationIssue.MissingOperatorInExpression(source, name, target, startIndex, expression.Expressions[i].ToString(), expression.Expressions[i + 1].ToString()));
            }
            expression.Expressions[i + 1].Visit(this);
        }
    }

    public override void Visit(ParentheticalExpression expression)
    {
        // Empty parentheses get their own issue spanning the whole parenthetical, and the base
        // visit still runs afterwards.
        if (expression.Expression is MissingOperandExpression)
        {
            definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
            addIssue(WorkspaceValidationIssue.EmptyParenthesisInExpression(source, name, target, startIndex, length));
        }

        base.Visit(expression);
    }

    /// <summary>
    /// This override checks only the two direct operands and does not visit them further itself.
    /// Both sides can be missing, which gives two issues, each placed at its operand's start and
    /// carrying the whole operation's text.
    /// </summary>
    protected override void Visit(BinaryOperationExpression expression)
    {
        if (expression.Left is MissingOperandExpression)
        {
            definitionExpression.TryGetSpan(expression.Left, out var startIndex, out _);
            addIssue(WorkspaceValidationIssue.MissingLeftOperandInExpression(source, name, target, startIndex, expression.ToString()));
        }

        if (expression.Right is MissingOperandExpression)
        {
            definitionExpression.TryGetSpan(expression.Right, out var startIndex, out _);
            addIssue(WorkspaceValidationIssue.MissingRightOperandInExpression(source, name, target, startIndex, expression.ToString()));
        }
    }

    /// <summary>
    /// Unlike the binary case, the issue spans the whole function expression and includes its
    /// length.
    /// </summary>
    protected override void Visit(FunctionExpression expression)
    {
        if (expression.Argument is MissingOperandExpression)
        {
            definitionExpression.TryGetSpan(expression, out var startIndex, out var length);
            addIssue(WorkspaceValidationIssue.MissingFunctionArgumentInExpression(source, name, target, startIndex, length, expression.Name));
        }
    }
}
