/*
 * Represents a call that has a name and "(" but no closing parenthesis, kept as an error node
 * around the incomplete argument. Offsets, parent lookups and visitors pass through to that
 * argument much as in FunctionExpression.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model;

public record FunctionMissingClosingParenthesisExpression(
    string Name,
    string NameTrivia,
    string ArgumentLeadingTrivia,
    TermExpression IncompleteArgument)
    : ErrorExpression
{
    /// <summary>
    /// Counts one character for the "(" only. No closing parenthesis or trailing trivia exists, so
    /// the text ends with the argument's text.
    /// </summary>
    public override int TextLength => Name.Length
        + NameTrivia.Length
        + 1 // known open parenthesis
        + ArgumentLeadingTrivia.Length
        + IncompleteArgument.TextLength;
    /// <summary>
    /// Ends at the argument's term, so the argument's own trailing trivia lies outside this term.
    /// </summary>
    public override int TermLength => Name.Length
        + NameTrivia.Length
        + 1
        + ArgumentLeadingTrivia.Length
        + IncompleteArgument.TermLength;
    /// <summary>
    /// For "log( x" the prefix is 3+0+1+1=5. Offset 5 becomes 0 and goes to the argument. Offsets
    /// in the argument's trailing trivia or beyond return this error node.
    /// </summary>
    public override TermExpression GetTermAtOffset(int offset)
    {
        if (offset < Name.Length + NameTrivia.Length + 1 + ArgumentLeadingTrivia.Length)
            return this;
        offset -= Name.Length + NameTrivia.Length + 1 + ArgumentLeadingTrivia.Length;
        if (offset < IncompleteArgument.TermLength)
            return IncompleteArgument.GetTermAtOffset(offset);
        return this;
    }
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term)
    {
        return GetAncestorsFrom(term, IncompleteArgument);
    }
    public override TermExpression? GetParent(TermExpression term)
    {
        return GetParentFrom(term, IncompleteArgument);
    }
    /// <summary>
    /// The found offset is the argument's offset shifted by the name, its trivia, "(" and leading
    /// trivia. A miss resets it to 0.
    /// </summary>
    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        if (term == this)
        {
            offset = 0;
            return true;
        }
        if (IncompleteArgument.TryGetOffsetOfTerm(term, out var argOffset))
        {
            offset = Name.Length + NameTrivia.Length + 1 + ArgumentLeadingTrivia.Length + argOffset;
            return true;
        }
        offset = 0;
        return false;
    }
    /// <summary>
    /// Yields this node first, then matches inside the incomplete argument.
    /// </summary>
    public override IEnumerable<T> DescendantsOfType<T>()
    {
        if (this is T current)
            yield return current;
        foreach (var descendant in IncompleteArgument.DescendantsOfType<T>())
            yield return descendant;
    }
    public override void Visit(IExpressionVisitor visitor)
        => visitor.Visit(this);

    /// <summary>
    /// Renders the text as typed, without a ")".
    /// </summary>
    public override string ToString()
        => Name
        + NameTrivia
        + "("
        + ArgumentLeadingTrivia
        + IncompleteArgument?.ToString();
}
