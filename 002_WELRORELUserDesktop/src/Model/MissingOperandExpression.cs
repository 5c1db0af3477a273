using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model;

/// <summary>
/// Placeholder for an absent operand. It takes one position of term length, so it can be marked,
/// but its text is only OperandTrivia, as ToString returns, so the terms after it keep their places.
/// </summary>
public record MissingOperandExpression(string OperandTrivia) : ErrorExpression
{
    public override int TextLength => OperandTrivia.Length;

    public override int TermLength => 1;

    public override TermExpression GetTermAtOffset(int offset) => this;
    
    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) => GetAncestorsFrom(term, []);

    public override TermExpression? GetParent(TermExpression term) => null;

    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        // The placeholder is its own only term, so a match is at offset 0, as for any leaf.
        offset = 0;
        return term == this;
    }

    public override IEnumerable<TDescendant> DescendantsOfType<TDescendant>()
    {
        if (this is TDescendant descendant)
        {
            yield return descendant;
        }
    }

    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => OperandTrivia;
}
