/*
 * Error node for a named call, laid out as Name, NameTrivia, "(", ArgumentLeadingTrivia, Argument,
 * ")" and TrailingTrivia. Its members add up the lengths of these pieces to convert between text
 * offsets and terms.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model
{
    public record UnknownFunctionExpression(string Name, string NameTrivia, string ArgumentLeadingTrivia, TermExpression? Argument, string TrailingTrivia) : ErrorExpression
    {
        /// <summary>
        /// The 2 counts the two parentheses. TermLength drops only this node's TrailingTrivia; the
        /// argument's full text stays because it sits inside the parentheses. Every member except
        /// ToString expects a non-null Argument.
        /// </summary>
        public override int TextLength => Name.Length + NameTrivia.Length + 2 + ArgumentLeadingTrivia.Length + Argument!.TextLength + TrailingTrivia.Length;
        public override int TermLength => Name.Length + NameTrivia.Length + 2 + ArgumentLeadingTrivia.Length + Argument!.TextLength;

        /// <summary>
        /// Offsets before the argument, and offsets after the argument's term (its trailing trivia,
        /// the closing parenthesis and the trailing text), resolve to this node. With Name "f" and
        /// no trivia, offset 2 maps to argument offset 0.
        /// </summary>
        public override TermExpression GetTermAtOffset(int offset)
        {
            if (offset < this.Name.Length + this.NameTrivia.Length + 1 + this.ArgumentLeadingTrivia.Length)
            {
                return this;
            }
            offset -= this.Name.Length + this.NameTrivia.Length + 1 + this.ArgumentLeadingTrivia.Length;
            if (offset < Argument!.TermLength)
            {
                return Argument.GetTermAtOffset(offset);
            }
            return this;
        }

        public override IEnumerable<TermExpression> GetAncestors(TermExpression term)
        {
            return GetAncestorsFrom(term, Argument!);
        }

        public override TermExpression? GetParent(TermExpression term)
        {
            return GetParentFrom(term, Argument!);
        }

        /// <summary>
        /// Adds the same prefix length to the argument's offset, which inverts GetTermAtOffset.
        /// </summary>
        public override bool TryGetOffsetOfTerm(TermExpression term, out int offset)
        {
            if (term == this)
            {
                offset = 0;
                return true;
            }
            if (this.Argument!.TryGetOffsetOfTerm(term, out int argOffset))
            {
                offset = this.Name.Length + this.NameTrivia.Length + 1 + this.ArgumentLeadingTrivia.Length + argOffset;
                return true;
            }
            offset = 0;
            return false;
        }

        /// <summary>
        /// Pre-order: this node, if it is a T, comes before the argument's matches.
        /// </summary>
        public override IEnumerable<T> DescendantsOfType<T>()
        {
            if (this is T current)
            {
                yield return current;
            }
            foreach (T descendant in this.Argument!.DescendantsOfType<T>())
            {
                yield return descendant;
            }

        }

        public override void Visit(IExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override string ToString()
        {
            return Name + NameTrivia + "(" + ArgumentLeadingTrivia + Argument?.ToString() + ")" + TrailingTrivia;
        }
    }
}
