/*
 * Holds one token's text and source position and ranks operators for the parser: '^' is 2, '*' and
 * '/' are 1, '+' and '-' are 0, and anything else is -1.
 */
namespace UserLib;

public class EquationToken
{
    private string operators = "*/+-^";

    public EquationToken(int line, int column, string contents)
    {
        Line = line;
        Column = column;
        Contents = contents;
        OperatorPrecedence = -1;
        // Contains is a substring test, so a literal such as "-3" does not match and keeps -1.
        if (operators.Contains(contents))
        {
            if (contents == "^")
                OperatorPrecedence = 2;
            else if (contents == "*" || contents == "/")
                OperatorPrecedence = 1;
            else
                OperatorPrecedence = 0;
        }
    }

    public int Line { get; }
    public int Column { get; }

    public string Contents { get; }
    public int OperatorPrecedence { get; }
}
