/*
 * Estimates a statistic by counting distinct factors across category probability expressions.
 * Calculate runs FactorVisitor on each probability to get its set of factors. These are keyed by
 * strings that FactorStringVisitor builds without source trivia. It then fills a 0/1 matrix with
 * one row per distinct factor and one column per probability, and returns the matrix rank minus
 * numLikelihoods. FactorVisitor splits products, unwraps negation and parentheses, and skips
 * literals and e. It expands convenience function calls into their definitions and keeps any other
 * supported node whole as one factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace WELROREL.User.Desktop.Model;

public static class MinimumSufficientStatistic
{
    public static int Calculate(int numLikelihoods, IEnumerable<UserExpression> categoryProbabilities)
    {
        // Each set holds a factor once, so a * a and a give the same column.
        var factorSets = categoryProbabilities.Select(CollectFactors).ToList();
        var uniqueFactors = new HashSet<string>(factorSets.SelectMany(set => set).ToList());
        var matrix = new double[uniqueFactors.Count, factorSets.Count];

        foreach (var (i, uniqueFactor) in uniqueFactors.Index())
        {
            for (var j = 0; j < factorSets.Count; j++)
            {
                // Entries only say whether a factor occurs, not how often. For probabilities a * b
                // and a, the rows are a [1, 1] and b [1, 0].
                matrix[i, j] = factorSets[j].Contains(uniqueFactor) ? 1 : 0;
            }
        }

        // Rank does not depend on HashSet row order; in that example rank 2 minus numLikelihoods 1
        // gives 1.
        return Matrix<double>.Build.DenseOfArray(matrix).Rank() - numLikelihoods;
    }

    private static HashSet<string> CollectFactors(UserExpression probability)
    {
        // A new visitor per call keeps sets from nested definitions apart until UnionWith merges
        // them.
        var visitor = new FactorVisitor();
        probability.Visit(visitor);

        return visitor.Factors;
    }

    private static string ToFactorString(this TermExpression expression)
    {
        var visitor = new FactorStringVisitor();
        expression.Visit(visitor);
        return visitor.Result;
    }

    private class FactorVisitor : ExpressionVisitor
    {
        public HashSet<string> Factors { get; } = [];

        public override void Visit(AddExpression expression) => Factors.Add(expression.ToFactorString());

        public override void Visit<T>(ConvenienceFunctionExpression<T> expression)
        {
            var convenienceFunction = expression.ConvenienceFunction as Adapters.ModelConvenienceFunction;
            // A call adds the factors of its definition rather than one factor of its own, so a
            // product inside the definition is split too.
            Factors.UnionWith(CollectFactors(convenienceFunction!.DefinitionExpression!));
        }

        public override void Visit(DivideExpression expression) => Factors.Add(expression.ToFactorString());

        public override void Visit(ExponentialExpression expression) => Factors.Add(expression.ToFactorString());

        public override void Visit<T>(LiteralExpression<T> expression)
        {
            // Do nothing: literals are not considered factors.
        }

        public override void Visit(LogarithmExpression expression) => Factors.Add(expression.ToFactorString());

        public override void Visit(LogitExpression expression) => Factors.Add(expression.ToFactorString());

        public override void Visit(MultiplyExpression expression)
        {
            // Both sides of a product are searched, so nested products yield all their non-product
            // factors.
            expression.Left.Visit(this);
            expression.Right.Visit(this);
        }

        public override void Visit(NaturalNumberExpression expression)
        {
            // Do nothing: literals are not considered factors.
        }

        /// <summary>
        /// Sign is ignored: -a gives the same factor as a.
        /// </summary>
        public override void Visit(NegateExpression expression) => expression.Operand.Visit(this);

        public override void Visit<T>(ParameterExpression<T> expression) => Factors.Add(expression.ToFactorString());

        public override void Visit(ParentheticalExpression expression) => expression.Expression.Visit(this);

        public override void Visit(PowerExpression expression) => Factors.Add(expression.ToFactorString());

        public override void Visit(SubtractExpression expression) => Factors.Add(expression.ToFactorString());

        /// <summary>
        /// Any visit reaching this fallback throws InvalidOperationException and aborts Calculate.
        /// </summary>
        protected override void Visit(TermExpression expression) => throw new InvalidOperationException();
    }

    private class FactorStringVisitor : ExpressionVisitor
    {
        private string? result;

        public string Result => result!;

        /// <summary>
        /// Operators get single spaces and trivia is dropped, so spacing in the source does not
        /// change the key.
        /// </summary>
        public override void Visit(AddExpression expression) => result = ToFactorString(expression.Left) + " + " + ToFactorString(expression.Right);

        public override void Visit<T>(ConvenienceFunctionExpression<T> expression)
        {
            if (expression.ConvenienceFunction is Adapters.ModelConvenienceFunction { DefinitionExpression: not null } convenienceFunction)
            {
                // Inside a compound factor a convenience call is keyed by its expanded definition,
                // so it matches the same expression written out.
                result = ToFactorString(convenienceFunction.DefinitionExpression.Expression);
                return;
            }

            throw new InvalidOperationException();
        }

        public override void Visit(DivideExpression expression) => result = ToFactorString(expression.Left) + " / " + ToFactorString(expression.Right);

        public override void Visit(ExponentialExpression expression) => result = "exp(" + ToFactorString(expression.Argument) + ")";

        /// <summary>
        /// The key uses Value, not Text, so the literal's spelling as written is not kept.
        /// </summary>
        public override void Visit<T>(LiteralExpression<T> expression) => result = expression.Value.ToString();

        public override void Visit(LogarithmExpression expression) => result = "log(" + ToFactorString(expression.Argument) + ")";

        public override void Visit(LogitExpression expression) => result = "logit(" + ToFactorString(expression.Argument) + ")";

        public override void Visit(MultiplyExpression expression) => result = ToFactorString(expression.Left) + " * " + ToFactorString(expression.Right);

        public override void Visit(NaturalNumberExpression expression) => result = "e";

        public override void Visit(NegateExpression expression) => result = "-" + ToFactorString(expression.Operand);

        public override void Visit<T>(ParameterExpression<T> expression) => result = expression.GetName(expression.Parameter);

        public override void Visit(ParentheticalExpression expression) => result = "(" + ToFactorString(expression.Expression) + ")";

        public override void Visit(PowerExpression expression) => result = ToFactorString(expression.Left) + " ^ " + ToFactorString(expression.Right);

        public override void Visit(SubtractExpression expression) => result = ToFactorString(expression.Left) + " - " + ToFactorString(expression.Right);

        protected override void Visit(TermExpression expression) => throw new InvalidOperationException();
    }
}
