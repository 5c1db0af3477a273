/*
 * Abstract base of the expression tree. Its nodes map character offsets in the input text to terms
 * and back, and locate a term's parent or ancestors. GetAncestorsFrom and GetParentFrom let
 * composite nodes answer these questions by searching their children depth-first.
 */
using System.Collections.Generic;

namespace WELROREL.User.Desktop.Model
{
    public abstract record TermExpression
    {
        /// <summary>
        ///  Length of the expression in the number of characters in the input.
        /// </summary>
        public abstract int TextLength { get; }
        /// <summary>
        /// Length of the term in the number of characters, excluding trailing trivia.
        /// </summary>
        public abstract int TermLength { get; }

        public abstract TermExpression GetTermAtOffset(int offset);
        public abstract IEnumerable<TermExpression> GetAncestors(TermExpression term);
        public abstract TermExpression? GetParent(TermExpression term);
        public abstract bool TryGetOffsetOfTerm(TermExpression term, out int offset);
        public abstract IEnumerable<T> DescendantsOfType<T>() where T : TermExpression;
        public abstract void Visit(IExpressionVisitor visitor);

        /// <summary>
        /// Yields the path from term up to this node, term first and this last, using the first
        /// child whose subtree contains term. It yields nothing when term is absent. Records
        /// compare by value, so a subterm equal to term in every member also matches.
        /// </summary>
        protected IEnumerable<TermExpression> GetAncestorsFrom(TermExpression term, params TermExpression[] expressions)
        {
            if (term == this)
            {
                yield return this;
                yield break;
            }

            foreach (TermExpression child in expressions)
            {
                bool descendantFound = false;
                IEnumerable<TermExpression> ancestorsOfChild = child.GetAncestors(term);

                foreach (TermExpression ancestor in ancestorsOfChild)
                {
                    yield return ancestor;
                    descendantFound = true;
                }

                if (descendantFound)
                {
                    yield return this;
                    break;
                }
            }
        }

        /// <summary>
        /// Checks direct children before searching deeper. Returns null when term is absent or is
        /// this node itself, since a node is not its own parent.
        /// </summary>
        protected TermExpression? GetParentFrom(TermExpression term, params TermExpression[] expressions)
        {
            foreach (TermExpression child in expressions)
            {
                if (child == term)
                {
                    return this;
                }
            }
            foreach (TermExpression child in expressions)
            {
                TermExpression? parent = child.GetParent(term);
                if (parent is { })
                {
                    return parent;
                }
            }

            return null;
        }
    }
}
