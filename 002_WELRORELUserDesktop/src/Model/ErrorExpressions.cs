using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model;

/// <summary>
/// A token in the output that wasn't recognised by our model.
/// </summary>
/// <param name="Symbol">The symbol.</param>
public record UnknownSymbolExpression(string Symbol, string TrailingTrivia) : ErrorExpression
{
    /// <inheritdoc />
    public override int TextLength => Symbol.Length + TrailingTrivia.Length;

    /// <inheritdoc />
    public override int TermLength => Symbol.Length;

    /// <inheritdoc />
    public override TermExpression? GetTermAtOffset(int offset) => this;

    /// <inheritdoc />
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) => GetAncestorsFrom(term, []);

    /// <inheritdoc />
    public override TermExpression? GetParent(TermExpression term) => null;

    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        // The out parameter must be assigned even when false is returned.
        offset = 0;
        // The record == compares by value, so a separate instance with the same Symbol and
        // TrailingTrivia also matches, at offset 0 because this node is its own only term.
        return term == this;
    }

    /// <inheritdoc />
    public override IEnumerable<T> DescendantsOfType<T>()
    {
        // There are no child nodes, so at most this node itself is yielded.
        if (this is T t)
            yield return t;
    }

    /// <inheritdoc />
    public override void Visit(IExpressionVisitor visitor)
    {
        // Only this node is visited, since there are no children to walk.
        visitor.Visit(this);
    }

    /// <inheritdoc />
    public override string ToString() => Symbol + TrailingTrivia;
}

/// <summary>
/// A token in the output that wasn't recognised by our model.
/// </summary>
/// <param name="Token">The token.</param>
public record UnknownTokenExpression(string Token, string TokenTrivia) : ErrorExpression
{
    /// <inheritdoc />
    public override int TextLength => Token.Length + TokenTrivia.Length;

    /// <inheritdoc />
    public override int TermLength => Token.Length;

    /// <inheritdoc />
    public override TermExpression? GetTermAtOffset(int offset) => this;

    /// <inheritdoc />
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) => GetAncestorsFrom(term, []);

    /// <inheritdoc />
    public override TermExpression? GetParent(TermExpression term) => null;

    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        offset = 0;
        // Record equality here too, so an equal Token and TokenTrivia matches; the offset stays 0.
        return this == term;
    }

    /// <inheritdoc />
    public override IEnumerable<TDescendant> DescendantsOfType<TDescendant>()
    {
        if (this is TDescendant t)
            yield return t;
    }

    /// <inheritdoc />
    public override void Visit(IExpressionVisitor visitor)
    {
        visitor.Visit(this);
    }

    /// <inheritdoc />
    public override string ToString() => Token + TokenTrivia;
}
