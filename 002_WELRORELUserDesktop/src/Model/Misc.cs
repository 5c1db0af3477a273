/*
 * Defines text-preserving expression-tree nodes. Each node reports TextLength, its full span
 * including trailing trivia, and TermLength, the span without the trailing trivia it owns.
 * GetTermAtOffset walks down from a character offset to the innermost term covering it, and
 * TryGetOffsetOfTerm goes the other way by adding each node's leading width to a child's offset.
 * Ancestor and parent queries hand the node's children to inherited helpers. DescendantsOfType
 * yields the node before its children, and Visit dispatches to the visitor overload for the
 * concrete node type.
 */
using System;
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model {
    /// <summary>
    /// A leaf whose text is the single character "e" followed by its trivia, so TermLength is
    /// always 1.
    /// </summary>
    public record NaturalNumberExpression(string TrailingTrivia) : TermExpression {
        public override int TextLength {
            get { return 1 + TrailingTrivia.Length; }
        }

        public override int TermLength {
            get { return 1; }
        }

        /// <summary>
        /// Leaves cover every offset themselves, so the offset is not inspected.
        /// </summary>
        public override TermExpression GetTermAtOffset(int offset) {
            return this;
        }

        public override IEnumerable<TermExpression> GetAncestors(TermExpression term) {
            return GetAncestorsFrom(term, []);
        }

        public override TermExpression GetParent(TermExpression term) {
            return null;
        }

        /// <summary>
        /// Term matching uses record value equality, so a structurally equal term counts as this
        /// node.
        /// </summary>
        public override bool TryGetOffsetOfTerm(TermExpression term, out int offset) {
            offset = 0;

            return this == term;
        }

        public override IEnumerable<T> DescendantsOfType<T>() {
            if(this is T descendant) yield return descendant;
            yield break;
        }

        public override void Visit(IExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override string ToString() {
            return $"e{TrailingTrivia}";
        }
    }

    /// <summary>
    /// Text is a minus sign, then OperatorTrivia, then the operand's full text; any trailing trivia
    /// belongs to the operand.
    /// </summary>
    public record NegateExpression(TermExpression Operand, string OperatorTrivia) : UnaryOperationExpression(OperatorTrivia) {
        public override int TextLength {
            get { return 1 + OperatorTrivia.Length + Operand.TextLength; }
        }

        public override int TermLength {
            get { return 1 + OperatorTrivia.Length + Operand.TermLength; }
        }

        /// <summary>
        /// For "- x" with OperatorTrivia " ", offsets 0 and 1 land on the sign or its trivia and
        /// return this node, while offset 2 becomes 0 and descends into x.
        /// </summary>
        public override TermExpression GetTermAtOffset(int offset) {
            if(offset < OperatorTrivia.Length + 1) return this;

            offset -= OperatorTrivia.Length + 1;

            // Offsets past the operand's term length fall in the operand's trailing trivia and
            // resolve to this node rather than the operand.
            if(offset < Operand.TermLength) {
                return Operand.GetTermAtOffset(offset);
            }
            else {
                return this;
            }
        }

        public override IEnumerable<TermExpression> GetAncestors(TermExpression term) {
            return GetAncestorsFrom(term, [Operand]);
        }

        public override TermExpression GetParent(TermExpression term) {
            return GetParentFrom(term, [Operand]);
        }

        public override bool TryGetOffsetOfTerm(TermExpression term, out int offset) {
            if(this == term) {
                offset = 0;
                return true;
            }

            if(Operand.TryGetOffsetOfTerm(term, out var operandOffset)) {
                // The mirror of the subtraction in GetTermAtOffset: the operand's offset is
                // shifted by the sign and its trivia.
                offset = 1 + OperatorTrivia.Length + operandOffset;
                return true;
            }

            offset = 0;
            return false;
        }

        public override IEnumerable<T> DescendantsOfType<T>() {
            if(this is T descendant) yield return descendant;

            foreach(var childDescendant in Operand.DescendantsOfType<T>()) yield return childDescendant;
        }

        public override void Visit(IExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override string ToString() {
            return $"-{OperatorTrivia}{Operand?.ToString()}";
        }
    }

    /// <summary>
    /// A leaf whose text comes from the name function applied to Parameter, so both lengths are
    /// recomputed on every access.
    /// </summary>
    public record ParameterExpression<T>(T Parameter, Func<T, string> GetName, string TrailingTrivia) : TermExpression {
        public override int TextLength {
            get { return GetName(Parameter).Length + TrailingTrivia.Length; }
        }

        public override int TermLength {
            get { return GetName(Parameter).Length; }
        }

        public override TermExpression GetTermAtOffset(int offset) {
            return this;
        }

        public override IEnumerable<TermExpression> GetAncestors(TermExpression term) {
            return GetAncestorsFrom(term, []);
        }

        public override TermExpression GetParent(TermExpression term) {
            return null;
        }

        /// <summary>
        /// Equality here also compares the GetName delegate, since it is a record member.
        /// </summary>
        public override bool TryGetOffsetOfTerm(TermExpression term, out int offset) {
            offset = 0;

            return term == this;
        }

        /// <summary>
        /// The type parameter is renamed so that it does not clash with the record's own T.
        /// </summary>
        public override IEnumerable<TDescendant> DescendantsOfType<TDescendant>() {
            if(this is TDescendant descendant) yield return descendant;
            yield break;
        }

        public override void Visit(IExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override string ToString() {
            return $"{GetName(Parameter)}{TrailingTrivia}";
        }
    }

    /// <summary>
    /// Text is "(", LeadingTrivia, the inner expression, ")", then TrailingTrivia.
    /// </summary>
    public record ParentheticalExpression(string LeadingTrivia, TermExpression Expression, string TrailingTrivia) : TermExpression {
        public override int TextLength {
            get { return 2 + LeadingTrivia.Length + Expression.TextLength + TrailingTrivia.Length; }
        }

        /// <summary>
        /// The inner expression's full TextLength is used because its trailing trivia sits inside
        /// the parentheses. For "( x )" with LeadingTrivia " " and inner "x " the result is 2 + 1 +
        /// 2 = 5.
        /// </summary>
        public override int TermLength {
            get { return 2 + LeadingTrivia.Length + Expression.TextLength; }
        }

        public override TermExpression GetTermAtOffset(int offset) {
            if (offset < LeadingTrivia.Length + 1) return this;

            offset -= LeadingTrivia.Length + 1;

            // For "( x )", offset 2 becomes 0 and reaches x, while offset 3 becomes 1, which is
            // not less than x's TermLength of 1, so the inner trivia and the closing parenthesis
            // resolve to this node.
            if (offset >= Expression.TermLength) {
                return this;
            }
            else {
                return Expression.GetTermAtOffset(offset);
            }
        }

        public override IEnumerable<TermExpression> GetAncestors(TermExpression term) {
            return GetAncestorsFrom(term, [Expression]);
        }

        public override TermExpression GetParent(TermExpression term) {
            return GetParentFrom(term, [Expression]);
        }

        public override bool TryGetOffsetOfTerm(TermExpression term, out int offset) {
            if (this == term) {
                offset = 0;
                return true;
            }

            if (Expression.TryGetOffsetOfTerm(term, out var operandOffset)) {
                // The shift mirrors GetTermAtOffset: one for the opening parenthesis plus
                // LeadingTrivia.
                offset = 1 + LeadingTrivia.Length + operandOffset;
                return true;
            }

            offset = 0;
            return false;
        }

        public override IEnumerable<T> DescendantsOfType<T>() {
            if(this is T descendant) yield return descendant;

            foreach(var childDescendant in Expression.DescendantsOfType<T>()) yield return childDescendant;
        }

        public override void Visit(IExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override string ToString() {
            return $"({LeadingTrivia}{Expression.ToString()}){TrailingTrivia}";
        }
    }

    /// <summary>
    /// Lengths, offsets and traversal come from the binary base; this record supplies only visitor
    /// dispatch and the "^" symbol for printing.
    /// </summary>
    public record PowerExpression(TermExpression Base, TermExpression Exponent, string OperatorTrivia) : BinaryOperationExpression(Base, Exponent, OperatorTrivia) {
        public override void Visit(IExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override string ToString() {
            return ToString("^");
        }
    }

    /// <summary>
    /// Carries a fixed message and no details about the failed estimation.
    /// </summary>
    public class ProfileLikelihoodEstimationFailedException : Exception {
        public ProfileLikelihoodEstimationFailedException() : base("Maximum failures exceeded in estimation.") { }
    }
}
