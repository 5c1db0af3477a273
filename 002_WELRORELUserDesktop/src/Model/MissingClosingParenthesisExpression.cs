/*
 * An error node for a "(" with no matching ")". Its text is "(", LeadingTrivia, then the
 * incomplete inner expression. Offset and ancestor queries pass through to that inner expression
 * after shifting by 1 + LeadingTrivia.Length.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model;

public record MissingClosingParenthesisExpression(string LeadingTrivia, TermExpression IncompleteExpression)
    : ErrorExpression
{
    public override int TextLength => 1 + LeadingTrivia.Length + IncompleteExpression.TextLength;

    /// <summary>
    /// TermLength excludes the inner expression's trailing trivia, which TextLength includes.
    /// </summary>
    public override int TermLength => 1 + LeadingTrivia.Length + IncompleteExpression.TermLength;

    /// <summary>
    /// Example with LeadingTrivia " " and inner x of TermLength 1: offsets 0 and 1 return this
    /// node, offset 2 becomes 0 in x, and offset 3 or more returns this node again.
    /// </summary>
    public override TermExpression GetTermAtOffset(int offset)
    {
        if (offset < LeadingTrivia.Length + 1)
        {
            return this;
        }
        
        offset -= LeadingTrivia.Length + 1;

        if (offset < IncompleteExpression.TermLength)
        {
            return IncompleteExpression.GetTermAtOffset(offset);
        }
        
        return this;
    }

    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) =>
        GetAncestorsFrom(term, [IncompleteExpression]);

    public override TermExpression? GetParent(TermExpression term) => GetParentFrom(term, [IncompleteExpression]);

    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        if (term == this)
        {
            offset = 0;
            return true;
        }

        if (IncompleteExpression.TryGetOffsetOfTerm(term, out var operandOffset))
        {
            offset = 1 + LeadingTrivia.Length + operandOffset;
            return true;
        }
        
        offset = 0;
        return false;
    }

    public override IEnumerable<T> DescendantsOfType<T>()
    {
        if (this is T descendant)
        {
            yield return descendant;
        }

        // Yields this node before its inner descendants, so results come in pre-order.
        foreach (var child in IncompleteExpression.DescendantsOfType<T>())
        {
            yield return child;
        }
    }

    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => "(" + LeadingTrivia + IncompleteExpression?.ToString();
}
