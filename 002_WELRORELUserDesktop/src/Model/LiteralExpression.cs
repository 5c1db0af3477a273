/*
 * A leaf term: Text is the source spelling, Value its parsed value and TrailingTrivia what
 * follows; every tree query treats it as its own only term.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model;

public record LiteralExpression<T>(string Text, T Value, string TrailingTrivia) : TermExpression
{
    /// <summary>
    /// Trivia counts toward TextLength but not TermLength: Text "12" with TrailingTrivia " " gives
    /// TextLength 3 and TermLength 2.
    /// </summary>
    public override int TextLength => Text.Length + TrailingTrivia.Length;

    public override int TermLength => Text.Length;

    public override TermExpression GetTermAtOffset(int offset) => this;
    
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) => GetAncestorsFrom(term, []);

    public override TermExpression? GetParent(TermExpression term) => null;

    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        offset = 0;
        
        return this == term;
    }

    public override IEnumerable<TDescendant> DescendantsOfType<TDescendant>()
    {
        if (this is TDescendant descendant)
        {
            yield return descendant;
        }
    }

    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => Text + TrailingTrivia;
}
