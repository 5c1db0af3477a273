using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UserLib
{
    public class EquationCreator
    {
        static string operatorTokens = "*/+-^";

        /// <summary>
        /// Create an equation from a queue of tokens in postfix order.  Normally this would be tokenized from
        /// an infix equation, but doesn't have to be. 
        /// </summary>
        /// <param name="postfixEquation">Equation tokens in postfix order.</param>
        /// <returns>The equation and the symbols it uses.</returns>
        public static (IEquation, List<Symbol>) CreateEquation(Queue<EquationToken> postfixEquation)
        {
            Stack<IEquation> stack = new Stack<IEquation>();
            List<Symbol> symbols = new List<Symbol>();
            while (postfixEquation.Count() > 0)
            {
                EquationToken nextToken = postfixEquation.Dequeue();
                string tokenLabel = nextToken.Contents;

                // Numbers are tested first, with '.' as the decimal point whatever the culture, so any
                // token that parses as a double becomes a literal rather than a symbol.
                if (double.TryParse(tokenLabel, CultureInfo.InvariantCulture, out double tokenValue))
                {
                    stack.Push(new Literal(tokenValue));
                }
                else if (tokenLabel == "exp")
                {
                    // exp and log take a single operand.
                    IEquation operand = stack.Pop();
                    stack.Push(new ExponentialEquation(operand));
                }
                else if (tokenLabel == "log")
                {
                    IEquation operand = stack.Pop();
                    stack.Push(new LogEquation(operand));
                }
                else if (operatorTokens.Contains(tokenLabel))
                {
                    // The right operand is popped first because postfix order pushes the left
                    // operand before it.
                    IEquation rightHandEquation = stack.Pop();
                    IEquation leftHandEquation = stack.Pop();
                    switch (tokenLabel)
                    {
                        case "*":
                            stack.Push(new MultiplyEquation(leftHandEquation, rightHandEquation));
                            break;
                        case "/":
                            stack.Push(new DivideEquation(leftHandEquation, rightHandEquation));
                            break;
                        case "+":
                            stack.Push(new AddEquation(leftHandEquation, rightHandEquation));
                            break;
                        case "-":
                            stack.Push(new SubtractEquation(leftHandEquation, rightHandEquation));
                            break;
                        case "^":
                            stack.Push(new PowerEquation(leftHandEquation, rightHandEquation));
                            break;
                        default:
                            throw new Exception("Unrecognized token");
                    }
                }
                else
                {
                    // A repeated name reuses the same Symbol node, so only its first line is
                    // recorded.
                    Symbol sym = symbols.Find(x => x.Name == tokenLabel);
                    if (sym == null)
                    {
                        sym = new Symbol { Name = tokenLabel };
                        sym.Lines.Add(nextToken.Line);
                        symbols.Add(sym);
                    }

                    stack.Push(sym);
                }
            }

            return (stack.Pop(), symbols);

        }
    }
}
