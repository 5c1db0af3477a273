/*
 * Turns equation text into a postfix (reverse Polish) token queue in one pass. A character-level
 * state machine splits the text into numbers, symbols, operators and parentheses, and feeds each
 * token straight into a shunting-yard step built on an operator stack. ParseEquation owns both the
 * stack and the output queue and passes them to ProcessOperatorToken and ProcessClosedParen, which
 * move tokens from the stack to the queue. Every token carries its line and column, so each syntax
 * error, thrown as WorkspaceFileException, points at the offending character.
 */
namespace UserLib;

public static class EquationParser
{
    /// <summary>
    /// Scanner states. Initial expects the start of an operand or a '('. The three Parsing states
    /// extend the current word. AfterToken follows a finished operand or ')' and expects an
    /// operator, a ')' or whitespace.
    /// </summary>
    private enum State
    {
        Initial,
        ParsingNumber,
        ParsingNumberExponent,
        ParsingSymbol,
        AfterToken,
    }

    /// <summary>
    /// Single-string form: the whole string is scanned as one line.
    /// </summary>
    public static Queue<EquationToken> Parse(string equation, int startingLine, int startingColumn)
    {
        return ParseEquation([equation], startingLine, startingColumn);
    }

    /// <summary>
    /// Example: "a+b*c" gives a b c * +, because '*' (precedence 1) does not pop '+' (precedence
    /// 0), and the stack is emptied top first at the end. An empty list returns an empty queue.
    /// </summary>
    public static Queue<EquationToken> ParseEquation(List<string> equationLines, int startingline, int startingColumn)
    {
        var operatorStack = new Stack<EquationToken>();
        var outputQueue = new Queue<EquationToken>();

        // Positions start from the caller's offsets so that token positions match the enclosing
        // file; startingColumn applies only to the first line.
        var column = startingColumn;
        var inputLine = startingline;
        var wordStartLine = startingline;
        // wordStartLine and wordStartColumn mark where the current word began, so an operand keeps
        // its own position even when it is flushed later, at an operator or at a line break.
        var wordStartColumn = 0;
        var word = "";
        var state = State.Initial;
        foreach (var inputLineString in equationLines)
        {
            for (var index = 0; index < inputLineString.Length; index++)
            {
                var inputChar = inputLineString[index];
                switch (state)
                {
                    case State.Initial:
                        // A '-' here opens a number, which is how the "-4" in "3*-4" is read; a
                        // '-' after a finished operand reaches IsOperator instead. A '-' followed
                        // by a letter ends in a syntax error.
                        if (char.IsDigit(inputChar) || (inputChar == '-'))
                        {
                            word = inputChar.ToString();
                            state = State.ParsingNumber;
                            wordStartLine = inputLine;
                            wordStartColumn = column;
                        }
                        else if (char.IsLetter(inputChar))
                        {
                            word = inputChar.ToString();
                            state = State.ParsingSymbol;
                            wordStartLine = inputLine;
                            wordStartColumn = column;
                        }
                        else if (inputChar == '(')
                        {
                            // The '(' sits on the operator stack as a barrier that
                            // ProcessOperatorToken and ProcessClosedParen stop at.
                            operatorStack.Push(new EquationToken(inputLine, column, inputChar.ToString()));
                        }
                        else if (!char.IsWhiteSpace(inputChar))
                            throw new WorkspaceFileException(inputLine, column, "Invalid Syntax");
                        break;
                    case State.ParsingNumber:
                        if (char.IsDigit(inputChar))
                            word += inputChar;
                        else if (inputChar == '.')
                            word += inputChar;
                        else if ((char.ToLower(inputChar) == 'e'))
                        {
                            // 'e' or 'E' switches to the exponent state, which takes an optional
                            // sign and digits but no further '.'.
                            word += inputChar;
                            state = State.ParsingNumberExponent;
                        }
                        else if (char.IsWhiteSpace(inputChar))
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            word = "";
                            state = State.AfterToken;
                        }
                        else if (IsOperator(inputChar))
                        {
                            // The operand is queued before the operator is handled, so it comes
                            // ahead of that operator in postfix order.
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            var operatorToken = new EquationToken(inputLine, column, inputChar.ToString());
                            word = "";
                            ProcessOperatorToken(outputQueue, operatorStack, operatorToken);
                            state = State.Initial;
                        }
                        else if (inputChar == ')')
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            word = "";
                            // The ')' ends the operand and then pops operators back to the
                            // matching '('; the state becomes AfterToken because a complete
                            // operand now stands.
                            ProcessClosedParen(outputQueue, operatorStack, inputLine, column);
                            state = State.AfterToken;
                        }
                        else
                        {
                            throw new WorkspaceFileException(inputLine, column, "Invalid syntax");
                        }

                        break;
                    case State.ParsingNumberExponent:
                        // Digits are taken into the exponent, and a '+' or '-' directly after the
                        // 'e' is its sign.
                        if (char.IsDigit(inputChar) || (inputChar is '+' or '-' && char.ToLower(word[^1]) == 'e'))
                            word += inputChar;
                        else if (char.IsWhiteSpace(inputChar))
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            word = "";
                            state = State.AfterToken;
                        }
                        else if (IsOperator(inputChar))
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            word = "";
                            var operatorToken = new EquationToken(inputLine, column, inputChar.ToString());
                            ProcessOperatorToken(outputQueue, operatorStack, operatorToken);
                            state = State.Initial;
                        }
                        else if (inputChar == ')')
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            ProcessClosedParen(outputQueue, operatorStack, inputLine, column);
                            word = "";
                            state = State.AfterToken;
                        }
                        else
                        {
                            throw new WorkspaceFileException(inputLine, column, "Invalid syntax");
                        }

                        break;
                    case State.ParsingSymbol:
                        // Symbols start with a letter and continue with letters, digits or
                        // underscores, e.g. k_2.
                        if (char.IsLetterOrDigit(inputChar))
                            word += inputChar;
                        else if (inputChar == '_')
                            word += inputChar;
                        else if (char.IsWhiteSpace(inputChar))
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            word = "";
                            state = State.AfterToken;
                        }
                        else if (IsOperator(inputChar))
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            word = "";
                            var operatorToken = new EquationToken(inputLine, column, inputChar.ToString());
                            ProcessOperatorToken(outputQueue, operatorStack, operatorToken);
                            state = State.Initial;
                        }
                        else if (inputChar == '(')
                        {
                            // A word followed directly by '(' is pushed below the '('. After the
                            // ')' removes the parenthesis, the name stays on the stack until an
                            // operator or the final drain pops it after its argument. word is left
                            // set here, and the check after the loops relies on that.
                            operatorStack.Push(
                                new EquationToken(wordStartLine, wordStartColumn, word)); // this is a function call
                            operatorStack.Push(new EquationToken(inputLine, column, inputChar.ToString()));
                            state = State.Initial;
                        }
                        else if (inputChar == ')')
                        {
                            outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                            ProcessClosedParen(outputQueue, operatorStack, inputLine, column);
                            state = State.AfterToken;
                            word = "";
                        }
                        else
                        {
                            throw new WorkspaceFileException(inputLine, column, "Invalid syntax");
                        }

                        break;
                    case State.AfterToken:
                        // A digit, letter or '(' right after an operand is a syntax error, so an
                        // implicit product such as "2 x" is rejected.
                        if (IsOperator(inputChar))
                        {
                            var operatorToken = new EquationToken(inputLine, column, inputChar.ToString());
                            ProcessOperatorToken(outputQueue, operatorStack, operatorToken);
                            state = State.Initial;
                        }
                        else if (inputChar == ')')
                        {
                            // Several ')' in a row are handled here without leaving AfterToken.
                            ProcessClosedParen(outputQueue, operatorStack, inputLine, column);
                        }
                        else if (!char.IsWhiteSpace(inputChar))
                            throw new WorkspaceFileException(inputLine, column, "Invalid syntax");

                        break;
                }

                column++;
            }

            // A line break ends an operand as whitespace does.
            if (state is State.ParsingNumber or State.ParsingNumberExponent or State.ParsingSymbol)
            {
                outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
                word = "";
                state = State.AfterToken;
            }

            // Each following line counts columns from 0, and inputLine advances even for empty
            // lines.
            column = 0;
            inputLine++;
        }

        // The line break has ended the last operand. A word left in Initial state can only be a
        // function name whose '(' had no operand after it, e.g. "exp(". That case is rejected at
        // one line past the last, column 0.
        if (word != "")
        {
            if (state is State.ParsingNumber or State.ParsingNumberExponent or State.ParsingSymbol)
                outputQueue.Enqueue(new EquationToken(wordStartLine, wordStartColumn, word));
            else
                throw new WorkspaceFileException(inputLine, column, "Invalid Syntax");
        }

        // Remaining operators and function names go onto the queue top first. A '(' found here had
        // no ')' and is reported at its own position.
        while (operatorStack.Count > 0)
        {
            var operatorToken = operatorStack.Peek();
            if (operatorToken.Contents == "(" || operatorToken.Contents == ")")
                throw new WorkspaceFileException(operatorToken.Line, operatorToken.Column,
                    "Unbalanced parentheses");
            outputQueue.Enqueue(operatorStack.Pop());
        }

        return outputQueue;
    }

    /// <summary>
    /// Only the five binary operator characters count; parentheses are handled separately.
    /// </summary>
    private static bool IsOperator(char character)
    {
        if ("+-*/^".IndexOf(character) >= 0)
            return true;
        return false;
    }

    private static void ProcessOperatorToken(Queue<EquationToken> outputQueue, Stack<EquationToken> operatorStack,
        EquationToken token)
    {
        List<string> NonAssociativeOperators = ["exp", "log"];

        if (operatorStack.Count == 0)
        {
            operatorStack.Push(token);
            return;
        }

        // A stacked exp or log is always popped, as is any operator of equal or higher precedence,
        // stopping at '('. Because equal precedence pops, all five operators group left to right:
        // "2^3^2" becomes 2 3 ^ 2 ^.
        while (operatorStack.Count > 0 && ((NonAssociativeOperators.Contains(operatorStack.Peek().Contents) ||
                                            (operatorStack.Peek().OperatorPrecedence >= token.OperatorPrecedence))
                                           && (operatorStack.Peek().Contents != "(")))
        {
            outputQueue.Enqueue(operatorStack.Pop());
        }

        operatorStack.Push(token);
    }

    /// <summary>
    /// Moves operators to the output down to the nearest '(' and discards it. If no '(' is on the
    /// stack, this throws Unbalanced parentheses at the ')'. A function name under the '(' stays
    /// for later popping.
    /// </summary>
    private static void ProcessClosedParen(Queue<EquationToken> outputQueue, Stack<EquationToken> operatorStack,
        int line, int column)
    {
        while (operatorStack.Count > 0 && operatorStack.Peek().Contents != "(")
            outputQueue.Enqueue(operatorStack.Pop());

        if (operatorStack.Count == 0)
            throw new WorkspaceFileException(line, column, "Unbalanced parentheses");
        operatorStack.Pop();
    }
}
