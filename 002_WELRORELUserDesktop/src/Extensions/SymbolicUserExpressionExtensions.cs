/*
 * Converts a parsed user expression tree into a MathNet.Symbolics expression. ToSymbolicExpression
 * starts a root ExpressionBuilderVisitor and reads its Expression after the walk. For each node
 * with operands, a visitor makes a child visitor whose builder combines that child's collected
 * elements. It queues a Lazy that reads the child's result into its own list, then visits the
 * operands into the child. Nothing is combined until the root Expression is read, which forces the
 * Lazy chain from the top down. All visitors in one walk share a single parameter map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WELROREL.User.Desktop.Adapters;
using WELROREL.User.Desktop.Model;

using MathNet.Symbolics;

namespace WELROREL.User.Desktop.Extensions
{
    public static class SymbolicUserExpressionExtensions
    {
        public static SymbolicExpression ToSymbolicExpression(this UserExpression self)
        {
            // Single requires the top node to have added exactly one element; otherwise reading
            // Expression throws InvalidOperationException.
            var visitor = new ExpressionBuilderVisitor(e => e.Single().Value, []);
            self.Visit(visitor);
            return visitor.Expression;
        }
        class ExpressionBuilderVisitor : IExpressionVisitor
        {
            /// <summary>
            /// Combines this visitor's elements into one expression; binary builders read element 0
            /// as the left operand and element 1 as the right, so operands must be visited in that
            /// order.
            /// </summary>
            Func<List<Lazy<SymbolicExpression>>, SymbolicExpression> builder;
            /// <summary>
            /// Passed by reference from parent to child, so every occurrence of a parameter name in
            /// one walk yields the same Variable instance.
            /// </summary>
            Dictionary<string, SymbolicExpression> parameterMap;

            public ExpressionBuilderVisitor(Func<List<Lazy<SymbolicExpression>>, SymbolicExpression> builder, Dictionary<string, SymbolicExpression> parameterMap)
            {
                this.builder = builder;
                this.parameterMap = parameterMap;
                this.elements = [];
            }

            readonly List<Lazy<SymbolicExpression>> elements;

            /// <summary>
            /// Each read calls builder again and forces the queued Lazy values, and each Lazy
            /// caches its value after its first read.
            /// </summary>
            public SymbolicExpression Expression => builder(elements);

            public void Visit(AddExpression expression)
            {
                // For x + 2, the child collects [x, 2] and its builder yields x.Add(2); the Lazy
                // queued below reads that only when the parent's builder runs.
                var visitor = new ExpressionBuilderVisitor(e => e.First().Value.Add(e.Skip(1).Single().Value), parameterMap);

                elements.Add(new(() => visitor.Expression));

                // Left is visited before Right, so First is the left operand and Skip(1).Single
                // the right; any extra element would make Single throw.
                expression.Left.Visit(visitor);
                expression.Right.Visit(visitor);
            }
            public void Visit<T>(ConvenienceFunctionExpression<T> expression)
            {
                var visitor = new ExpressionBuilderVisitor(e => e.Single().Value, parameterMap);

                elements.Add(new(() => visitor.Expression));

                // Only ModelConvenienceFunction is expanded, by walking its definition into the
                // child with the same parameter map; any other function adds nothing, so Single on
                // the child's empty list throws once the result is read.
                switch (expression.ConvenienceFunction)
                {
                    case ModelConvenienceFunction welrorelFunction:
                        {
                            welrorelFunction.DefinitionExpression.Visit(visitor);
                        }
                        break;
                }
            }
            public void Visit(DivideExpression expression)
            {
                var visitor = new ExpressionBuilderVisitor(e => e.First().Value.Divide(e.Skip(1).Single().Value), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Left.Visit(visitor);
                expression.Right.Visit(visitor);
            }
            public void Visit(ExponentialExpression expression)
            {
                // Maps exp(a) to e raised to the power a.
                var visitor = new ExpressionBuilderVisitor(e => SymbolicExpression.E.Pow(e.Single().Value), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Argument.Visit(visitor);
            }
            /// <summary>
            /// Nodes that mark parse errors, here and in the error cases further down, throw during
            /// the walk itself, before any Lazy is forced.
            /// </summary>
            public void Visit(FunctionMissingClosingParenthesisExpression expression)
            {
                throw new NotSupportedException();
            }
            public void Visit<T>(LiteralExpression<T> expression)
            {
                // The literal is added as an exact number: 0.1 is one tenth, not the nearest double.
                elements.Add(new(expression.Value switch
                {
                    int i => SymbolicExpression.Number(i),
                    double d => SymbolicExpression.Number(d),
                    _ => throw new NotSupportedException(),
                }));
            }
            public void Visit(LogarithmExpression expression)
            {
                // Ln is the natural logarithm of the single operand.
                var visitor = new ExpressionBuilderVisitor(e => e.Single().Value.Ln(), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Argument.Visit(visitor);
            }
            public void Visit(LogitExpression expression)
            {
                // Builds ln(a/(1-a)) and reads a only once; for a = 0.5 this gives ln(0.5/0.5) =
                // ln 1 = 0.
                var visitor = new ExpressionBuilderVisitor(e => { var a = e.Single().Value; return a.Divide(SymbolicExpression.One.Subtract(a)).Ln(); }, parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Argument.Visit(visitor);
            }
            public void Visit(MultiplyExpression expression)
            {
                var visitor = new ExpressionBuilderVisitor(e => e.First().Value.Multiply(e.Skip(1).Single().Value), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Left.Visit(visitor);
                expression.Right.Visit(visitor);
            }
            public void Visit(NaturalNumberExpression expression)
            {
                // Adds the constant e and has no operands to visit.
                elements.Add(new(() => SymbolicExpression.E));
            }
            public void Visit(NegateExpression expression)
            {
                var visitor = new ExpressionBuilderVisitor(e => e.Single().Value.Negate(), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Operand.Visit(visitor);
            }
            public void Visit<T>(ParameterExpression<T> expression)
            {
                var varName = expression.GetName(expression.Parameter);

                // The first sighting of a name creates its Variable; later sightings reuse the
                // stored instance.
                if (!parameterMap.ContainsKey(varName))
                {
                    parameterMap.Add(varName, SymbolicExpression.Variable(varName));
                }

                // Parameters are added as values that are already built, rather than deferred.
                elements.Add(new(parameterMap[varName]));
            }
            public void Visit(ParentheticalExpression expression)
            {
                // Parentheses only group, so the child's single element passes through unchanged.
                var visitor = new ExpressionBuilderVisitor(e => e.Single().Value, parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Expression.Visit(visitor);
            }
            public void Visit(PowerExpression expression)
            {
                // For 2^3 the child collects [2, 3] and its builder yields 2.Pow(3).
                var visitor = new ExpressionBuilderVisitor(e => e.First().Value.Pow(e.Skip(1).Single().Value), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Left.Visit(visitor);
                expression.Right.Visit(visitor);
            }
            public void Visit(SubtractExpression expression)
            {
                // For 5 - 3 the child collects [5, 3], and the left element is the minuend.
                var visitor = new ExpressionBuilderVisitor(e => e.First().Value.Subtract(e.Skip(1).Single().Value), parameterMap);

                elements.Add(new(() => visitor.Expression));

                expression.Left.Visit(visitor);
                expression.Right.Visit(visitor);
            }
            public void Visit(ErrorGroupExpression expression)
            {
                throw new NotSupportedException();
            }
            public void Visit(MissingClosingParenthesisExpression expression)
            {
                throw new NotSupportedException();
            }
            public void Visit(MissingOperandExpression expression)
            {
                throw new NotSupportedException();
            }
            public void Visit(UnknownFunctionExpression expression)
            {
                throw new NotSupportedException();
            }
            public void Visit(UnknownSymbolExpression expression)
            {
                throw new NotSupportedException();
            }
            public void Visit(UnknownTokenExpression expression)
            {
                throw new NotSupportedException();
            }
        }
    }
}
