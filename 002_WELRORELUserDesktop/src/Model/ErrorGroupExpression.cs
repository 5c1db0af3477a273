/*
 * Represents a run of sibling terms that could not be combined into one expression, kept as a
 * single error node whose text is the children placed end to end. Offsets are mapped to children
 * by walking them in order, and visitors and type searches reach every child.
 */
using System.Collections.Generic;
using System.Linq;

namespace WELROREL.User.Desktop.Model;

public record ErrorGroupExpression(List<TermExpression> Expressions)
    : ErrorExpression
{
    public override int TextLength => Expressions
        .Sum(e => e.TextLength);
    /// <summary>
    /// Only the last child's trailing trivia is left out of the term, because earlier children's
    /// trivia lies inside the group. Last throws on an empty list, so this needs at least one
    /// expression.
    /// </summary>
    public override int TermLength => Expressions.SkipLast(1)
        .Sum(e => e.TextLength) + Expressions.Last().TermLength;

    /// <summary>
    /// Skips each child's term part and then its trailing trivia. With children of term/text
    /// lengths 3/4 and 2/2, offset 3 falls in the first child's trivia and returns the group, and
    /// offset 5 becomes 1 inside the second child. Offsets past the end also return the group.
    /// </summary>
    public override TermExpression GetTermAtOffset(int offset)
    {
        foreach (var expr in Expressions)
        {
            if (offset < expr.TermLength)
                return expr.GetTermAtOffset(offset);
            offset -= expr.TermLength;
            if (offset < expr.TextLength - expr.TermLength)
                return this;
            offset -= expr.TextLength - expr.TermLength;
        }
        return this;
    }
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term)
    {
        return GetAncestorsFrom(term, Expressions.ToArray());
    }
    public override TermExpression? GetParent(TermExpression term)
    {
        return GetParentFrom(term, Expressions.ToArray());
    }
    /// <summary>
    /// The offset is relative to the group's start, and each skipped child adds its full
    /// TextLength. If no child holds the term, the offset is reset to 0 and false is returned.
    /// </summary>
    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        offset = 0;
        if (term == this)
            return true;

        foreach (var subexpr in Expressions)
        {
            if (subexpr.TryGetOffsetOfTerm(term, out var subOffset))
            {
                offset += subOffset;
                return true;
            }
            offset += subexpr.TextLength;
        }
        offset = 0;
        return false;
    }

    /// <summary>
    /// Yields the group itself first, then each child's matches in list order, giving a preorder
    /// walk.
    /// </summary>
    public override IEnumerable<T> DescendantsOfType<T>()
    {
        if (this is T current)
            yield return current;
        foreach (var descendant in Expressions.SelectMany(e => e.DescendantsOfType<T>()))
            yield return descendant;
    }

    public override void Visit(IExpressionVisitor visitor)
        => visitor.Visit(this);

    public override string ToString()
        => Expressions.Aggregate(string.Empty, (s, e) => s + e);
}
