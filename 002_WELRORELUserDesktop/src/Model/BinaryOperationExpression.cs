/*
 * Base for two-operand expression nodes whose text is Left, one operator character,
 * OperatorTrivia, then Right. It maps a character offset to the innermost term at that spot and a
 * term back to its offset, and yields its subtree in pre-order. Term length leaves out only the
 * trailing trivia after Right; Left's trailing trivia counts toward this node.
 */
using System.Text;

namespace WELROREL.User.Desktop.Model;

public abstract record BinaryOperationExpression(TermExpression Left, TermExpression Right, string OperatorTrivia)
    : TermExpression
{
    /// <summary>
    /// The 1 is the single operator character, which OperatorTrivia follows.
    /// </summary>
    public override int TextLength => Left.TextLength + 1 + OperatorTrivia.Length + Right.TextLength;
    /// <summary>
    /// Unlike TextLength, this stops at the end of Right's term, so trivia after the last operand
    /// is not counted.
    /// </summary>
    public override int TermLength => Left.TextLength + 1 + OperatorTrivia.Length + Right.TermLength;

    public override TermExpression GetTermAtOffset(int offset)
    {
        if (offset < Left.TermLength) // Term is in left expression
            return Left.GetTermAtOffset(offset);
        offset -= Left.TermLength; // Remove offset

        // Spans Left's trailing trivia, the operator and OperatorTrivia. Example for "a + b", with
        // Left text "a " (term 1) and trivia " ": offset 2 drops to 1 and operatorOffset is
        // 2-1+1+1 = 3, so this node is returned; offset 4 drops to 3, then to 0, and lands in
        // Right.
        var operatorOffset = Left.TextLength - Left.TermLength + 1 + OperatorTrivia.Length;
        if (offset < operatorOffset) // Term is this expression
            return this;
        offset -= operatorOffset; // Remove offset

        if (offset < Right.TermLength) // Term is in right expression
            return Right.GetTermAtOffset(offset);
        return this; // Term is this expression, because the right was not split
    }

    public override IEnumerable<TermExpression> GetAncestors(TermExpression term) => GetAncestorsFrom(term, Left, Right);
    public override TermExpression?             GetParent   (TermExpression term) => GetParentFrom   (term, Left, Right);

    /// <summary>
    /// Offsets are relative to this node's start, so a match in Left needs no shift. The == check
    /// uses record equality, so an equal but distinct node also matches.
    /// </summary>
    public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
    {
        if (term == this)
        {
            offset = 0;
            return true;
        }

        if (Left.TryGetOffsetOfTerm(term, out offset))
            return true;
        if (Right.TryGetOffsetOfTerm(term, out var rightOffset))
        {
            // Right starts after all of Left's text, the operator character and OperatorTrivia.
            offset = Left.TextLength + 1 + OperatorTrivia.Length + rightOffset;
            return true;
        }

        offset = 0;
        return false;
    }

    /// <summary>
    /// Pre-order: this node first, then Left's subtree, then Right's.
    /// </summary>
    public override IEnumerable<T> DescendantsOfType<T>()
    {
        if (this is T type)
            yield return type;

        foreach (var descendant in Left.DescendantsOfType<T>())
            yield return descendant;

        foreach (var descendant in Right.DescendantsOfType<T>())
            yield return descendant;
    }

    /// <summary>
    /// Child text is joined as is, so any spacing before the operator comes from Left's own output.
    /// </summary>
    protected string ToString(string op) => Left + op + OperatorTrivia + Right;

    /// <summary>
    /// Appends the three members after whatever the base prints, with a comma separator only when
    /// the base wrote something.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder))
            builder.Append(", ");

        builder.Append("Left = "           );
        builder.Append(Left                );
        builder.Append(", Right = "        );
        builder.Append(Right               );
        builder.Append(", OperatorTrivia = ");
        builder.Append(OperatorTrivia      );

        return true;
    }
}
