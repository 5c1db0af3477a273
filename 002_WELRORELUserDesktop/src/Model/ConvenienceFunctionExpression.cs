/*
 * Leaf expression whose text is the name that the supplied function gives for the wrapped value,
 * followed by trailing trivia. It has no children, so every offset maps to the leaf itself, it is
 * found only at offset 0, and it is never a parent.
 */
using System.Text;

namespace WELROREL.User.Desktop.Model;

public record ConvenienceFunctionExpression<T>(T ConvenienceFunction, Func<T, string> GetName,
                                               string TrailingTrivia) : TermExpression
{
    /// <summary>
    /// GetName runs on each access, so both lengths follow whatever the function returns at that
    /// moment.
    /// </summary>
    public override int TextLength => GetName(ConvenienceFunction).Length + TrailingTrivia.Length;
    public override int TermLength => GetName(ConvenienceFunction).Length;

    /// <summary>
    /// Any offset, even one inside the trailing trivia, resolves to this leaf.
    /// </summary>
    public override TermExpression GetTermAtOffset(int offset) => this;

    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        offset = 0;
        return term == this;
    }

    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) =>
        GetAncestorsFrom(term, Array.Empty<TermExpression>());
    public override TermExpression? GetParent(TermExpression term) => null;

    public override IEnumerable<TDescendant> DescendantsOfType<TDescendant>()
    {
        if (this is TDescendant type)
            yield return type;
    }

    public override void Visit(IExpressionVisitor visitor) => visitor.Visit(this);

    public override string ToString() => GetName(ConvenienceFunction) + TrailingTrivia;

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("ConvenienceFunction = ");
        builder.Append(ConvenienceFunction     );
        builder.Append(", GetName = "          );
        builder.Append(GetName                 );
        builder.Append(", TrailingTrivia = "   );
        builder.Append(TrailingTrivia          );

        return true;
    }
}
