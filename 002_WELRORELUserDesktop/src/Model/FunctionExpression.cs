/*
 * Models a named one-argument call written as name, trivia, "(", trivia, argument, ")", trivia. It
 * maps text offsets to the argument or to the call itself, and derived records fix the name and
 * route visitors.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model;

public abstract record FunctionExpression(
    string Name,
    string NameTrivia,
    string ArgumentLeadingTrivia,
    TermExpression Argument,
    string TrailingTrivia)
    : TermExpression
{
    public override int TextLength => Name.Length
        + NameTrivia.Length
        + 2 // parentheses
        + ArgumentLeadingTrivia.Length
        + Argument.TextLength
        + TrailingTrivia.Length;
    /// <summary>
    /// Same as TextLength minus TrailingTrivia. The closing parenthesis still counts, so the term
    /// ends just after ")".
    /// </summary>
    public override int TermLength => Name.Length
        + NameTrivia.Length
        + 2
        + ArgumentLeadingTrivia.Length
        + Argument.TextLength;
    /// <summary>
    /// Offsets in the name, its trivia, "(" or the leading trivia select the call. For "exp( x)"
    /// that prefix is 3+0+1+1=5, so offset 5 becomes 0 inside the argument. Offset 6 is the ")" and
    /// returns the call.
    /// </summary>
    public override TermExpression GetTermAtOffset(int offset)
    {
        if (offset < Name.Length + NameTrivia.Length + 1 + ArgumentLeadingTrivia.Length)
            return this;
        offset -= Name.Length + NameTrivia.Length + 1 + ArgumentLeadingTrivia.Length;
        if (offset < Argument.TermLength)
            return Argument.GetTermAtOffset(offset);
        return this;
    }
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term)
    {
        return GetAncestorsFrom(term, Argument);
    }
    public override TermExpression? GetParent(TermExpression term)
    {
        return GetParentFrom(term, Argument);
    }
    /// <summary>
    /// The argument's offset is shifted by the same prefix length that GetTermAtOffset skips. This
    /// keeps the two methods inverse to each other.
    /// </summary>
    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        if (term == this)
        {
            offset = 0;
            return true;
        }
        if (Argument.TryGetOffsetOfTerm(term, out var argOffset))
        {
            offset = Name.Length + NameTrivia.Length + 1 + ArgumentLeadingTrivia.Length + argOffset;
            return true;
        }
        offset = 0;
        return false;
    }
    /// <summary>
    /// Preorder: the call itself, then matches inside the argument.
    /// </summary>
    public override IEnumerable<T> DescendantsOfType<T>()
    {
        if (this is T current)
            yield return current;
        foreach (var descendant in Argument.DescendantsOfType<T>())
            yield return descendant;
    }

    public override string ToString()
        => Name
        + NameTrivia
        + "("
        + ArgumentLeadingTrivia
        + Argument?.ToString()
        + ")"
        + TrailingTrivia;
}
