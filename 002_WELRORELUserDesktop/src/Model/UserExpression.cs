/*
 * Turns a typed formula into a tree of TermExpression nodes and answers questions about that tree.
 * Parse builds an FParsec operator-precedence parser on each call. Operators cover + - * / ^ and
 * unary minus. The term parser tries literals, function calls, brackets, their unclosed forms and
 * model symbols, and finally accepts an empty missing operand. Stray tokens, unknown names and
 * unclosed brackets become nodes instead of failures, and whitespace is kept as trivia. The result
 * keeps the input's leading whitespace separately, and offset queries shift by its length before
 * delegating to the root term.
 */
using FParsec;
using Microsoft.FSharp.Core;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using static FParsec.CharParsers;
using static FParsec.CSharp.Extensions;
using static FParsec.CSharp.FSharpFunc;
using static FParsec.CSharp.CharParsersCS;
using static FParsec.CSharp.PrimitivesCS;
using static FParsec.Primitives;

namespace WELROREL.User.Desktop.Model;

/// <summary>
/// Represents an expression entered by the user.
/// </summary>
public record UserExpression(string LeadingTrivia, TermExpression Expression)
{
    /// <summary>
    /// The whitespace before the beginning of the expression.
    /// </summary>
    public string LeadingTrivia { get; init; } = LeadingTrivia;

    /// <summary>
    /// The expression.
    /// </summary>
    public TermExpression Expression { get; init; } = Expression;
    /// <summary>
    /// Any stops at the first ErrorExpression yielded by the depth-first search, so the rest of the
    /// tree isn't walked.
    /// </summary>
    public bool HasErrors => DescendantsOfType<ErrorExpression>().Any();

    /// <summary>
    /// Parses a string into an expression.
    /// </summary>
    /// <param name="modelInformation">Information about the available built-in symbols and the current model's attribute symbols.</param>
    /// <param name="expression">The expression string.</param>
    /// <returns>The expression object, or <see langword="null"/> if the string could not be parsed.</returns>
    public static UserExpression? Parse<TParameter, TConvenienceFunction>
    (IModelInformation<TParameter, TConvenienceFunction> modelInformation, string expression)
    where TParameter : class where TConvenienceFunction : class
    {
        // A fresh parser is built per call because SymbolParser closes over modelInformation.
        // termParser refers to parser.ExpressionParser before operators and TermParser are filled
        // in below; that is fine because nothing runs until Run is called.
        OperatorPrecedenceParser<TermExpression, string, Unit> parser = new();
        // Reads one expression, then keeps reading further expressions or unknown tokens while
        // either applies. For example, '1 # 2' yields the literal 1, the token '#' and the literal
        // 2. This parser is also handed to the bracket and function parsers, making it the
        // grammar's point of recursion.
        FSharpFunc<CharStream<Unit>, Reply<TermExpression>> termParser
            = Map(And(parser.ExpressionParser,
                      Many(Choice(OnlyIfNotMissing(parser.ExpressionParser), UnknownTokenParser))),
                  t =>
                  {
                      TermExpression first = t.Item1;
                      List<TermExpression> remaining = t.Item2.ToList();

                      // The usual case is that nothing followed the first expression, so it is
                      // returned unwrapped.
                      if (remaining.Count == 0) return first;

                      // Adjacent pieces can't form one expression, so they are grouped into an
                      // error node in input order.
                      List<TermExpression> children = [first, ..remaining];
                      return new ErrorGroupExpression(children);
                  });
        
        // The whitespace after each operator symbol is read by TriviaParser and passed to the node
        // as t. Because * and / outrank + and -, '1+2*3' becomes Add(1, Multiply(2, 3)). Left
        // associativity turns '8-2-1' into (8-2)-1.
        parser.AddOperator(Infix("+", TriviaParser, 1, Associativity.Left, (t, l, r) => new AddExpression(l, r, t)));
        parser.AddOperator(Infix("-", TriviaParser, 1, Associativity.Left, (t, l, r) => new SubtractExpression(l, r, t)));
        parser.AddOperator(Infix("*", TriviaParser, 2, Associativity.Left, (t, l, r) => new MultiplyExpression(l, r, t)));
        parser.AddOperator(Infix("/", TriviaParser, 2, Associativity.Left, (t, l, r) => new DivideExpression(l, r, t)));
        // Power is right-associative, so '2^3^2' is 2^(3^2) = 512.
        parser.AddOperator(Infix("^", TriviaParser, 3, Associativity.Right, (t, l, r) => new PowerExpression(l, r, t)));
        // Unary minus has the highest precedence, so '-2^2' parses as (-2)^2. Prefix sets it
        // associative, which allows '--x'.
        parser.AddOperator(Prefix("-", TriviaParser, 4, (t, e) => new NegateExpression(e, t)));
        // Literals come first, so '1e3' is read as a number. Complete calls and brackets are tried
        // before their unclosed forms, and attempt rewinds each failed alternative so the next
        // starts at the same place. The last alternative accepts even empty input and gives a
        // MissingOperandExpression, such as the right side of '1+'.
        parser.TermParser = Choice(attempt(LiteralParser),
                                   attempt(FunctionParser(termParser)),
                                   attempt(ParenthesisParser(termParser)),
                                   attempt(FunctionMissingCloseParser(termParser)),
                                   attempt(ParenthesisMissingCloseParser(termParser)),
                                   attempt(SymbolParser(modelInformation)),
                                   Map(TriviaParser,
                                       (Func<string, TermExpression>)(t => new MissingOperandExpression(t))));

        // The fallback is used only if termParser fails without consuming input. The input's
        // leading whitespace is kept apart so term offsets can be shifted by it. Text that no term
        // takes, such as a stray ")", is kept after the expression as an unknown token.
        ParserResult<UserExpression, Unit>.Success? success
            = Map(And(And(TriviaParser,
                          Choice(termParser, UnknownExpressionParser)),
                      UnknownExpressionParser),
                  t => new UserExpression(t.Item1.Item1,
                                          t.Item2.TextLength == 0
                                              ? t.Item1.Item2
                                              : new ErrorGroupExpression([t.Item1.Item2, t.Item2])))
              .Run(expression)
              .AsSuccess();

        // A failed run produces no Success and is reported to the caller as null.
        if (success is null) return null;
        return success.Result();
    }

    /// <summary>
    /// Returns a sequence of descendants (children, grandchildren, etc.) of the desired type, depth first.
    /// </summary>
    /// <typeparam name="T">The desired type.
    /// To get all terms, you may specify <see cref="TermExpression"/>. To get all symbols, you may specify
    /// <see cref="SymbolExpression"/>. To get all symbols with errors, you may specify <see cref="ErrorSymbolExpression"/>.</typeparam>
    /// <returns>A sequence containing all descendants of type <typeparamref name="T"/>.</returns>
    public IEnumerable<T> DescendantsOfType<T>() where T : TermExpression
        => Expression.DescendantsOfType<T>();

    /// <summary>
    /// Returns the term containing a certain offset (location in the expression's string representation).
    /// </summary>
    /// <param name="offset">The offset, between <c>0</c> (inclusive) and <c>ToString().Length + 1</c> (exclusive,
    /// because trivia aren't covered).</param>
    public TermExpression? GetTermAtOffset(int offset)
    {
        // Offsets inside the leading whitespace belong to no term; other offsets are shifted into
        // the root term's coordinates. For '  x', offsets 0 and 1 give null, and offset 2 is
        // looked up as offset 0 of Expression.
        if (offset >= LeadingTrivia.Length) return Expression.GetTermAtOffset(offset - LeadingTrivia.Length);
        return null;
    }

    /// <summary>
    /// Returns the chain of ancestors (parent, grandparent, etc.) of a given term.
    /// </summary>
    /// <param name="term">The term to look for ancestors of.</param>
    /// <returns>A sequence of ancestors of the term. If the term was not found, the sequence will be empty.</returns>
    public IEnumerable<TermExpression> GetAncestors(TermExpression term) => Expression.GetAncestors(term);

    /// <summary>
    /// Attempts to get the parent of a term.
    /// </summary>
    /// <param name="term">The term to get the parent of.</param>
    /// <returns>The parent of the given term, or <see langword="null"/> if the term does not have a parent or was not
    /// found.</returns>
    public TermExpression? GetParent(TermExpression term) => Expression.GetParent(term);

    /// <summary>
    /// Locates a term in the full input text. The root reports the term's offset within itself,
    /// which is then shifted by the leading whitespace. In '  1+2', the '2' has offset 2 within
    /// Expression and so gets start 4. Length is the term's TermLength. If the term isn't in this
    /// tree, both outs are zero and the result is false.
    /// </summary>
    public bool TryGetSpan(TermExpression term, out int start, out int length)
    {
        if (Expression.TryGetOffsetOfTerm(term, out int offset))
        {
            start = offset + LeadingTrivia.Length;
            length = term.TermLength;
            return true;
        }

        start = 0;
        length = 0;
        return false;
    }

    /// <summary>
    /// Visits each term in the expression (depth-first pre-order).
    /// </summary>
    /// <param name="visitor">The visitor.</param>
    public void Visit(IExpressionVisitor visitor) => Expression.Visit(visitor);

    /// <returns>A string that represents this expression.</returns>
    public override string ToString() => LeadingTrivia + Expression.ToString();

    /// <summary>
    /// Passing all nulls keeps FParsec's default identifier rules; one instance is shared by every
    /// parse.
    /// </summary>
    private static readonly IdentifierOptions IdentifierOptions
        = new(null, null, null, null, null, null, null, null, null, null);
    private static readonly FSharpFunc<CharStream<Unit>, Reply<string>>
        IdentifierParser = identifier<Unit>(IdentifierOptions);

    /// <summary>
    /// Accepts zero or more whitespace characters, so it succeeds even on empty input. Every term
    /// and operator uses it to capture its trailing whitespace as trivia.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<string>>
        TriviaParser = manySatisfy<Unit>(From<char, bool>(IsWhitespace));

    /// <summary>
    /// Only these four characters count; other Unicode spaces are not treated as trivia here.
    /// </summary>
    private static bool IsWhitespace(char c)
        => c is '\t' or '\n' or '\r' or ' ';

    /// <summary>
    /// Reads a run of non-whitespace that doesn't start with a bracket or operator character, plus
    /// the whitespace after it. Later characters may be operators, so '#a+b' is one token. A stray
    /// ')' or '+' can't start a token and is left for the catch-all at the end of Parse.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<TermExpression>> UnknownTokenParser
        = Map(And(Many1Chars(IsNotWhitespaceOrOperator, IsNotWhitespace),
                  TriviaParser),
              (Func<(string, string), TermExpression>)(t => new UnknownTokenExpression(t.Item1,
                                                                                       t.Item2)));

    private static bool IsNotWhitespace(char c)
        => !IsWhitespace(c);

    private static bool IsNotWhitespaceOrOperator(char c)
        => IsNotWhitespace(c) && c is not ('(' or ')' or '*' or '+' or '-' or '/' or '^');

    /// <summary>
    /// Keeps the exact typed text next to the parsed value so the node can reproduce the input. A
    /// whole value within int range becomes an int literal: '2.0' gives int 2 with raw text '2.0'.
    /// Other values stay doubles, such as '2.5', and '1e10' because it exceeds int.MaxValue.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<TermExpression>> LiteralParser
        = Map(And(WithInput(Float),
                  TriviaParser),
              (Func<((string, double), string), TermExpression>)(t =>
              {
                  string rawValue = t.Item1.Item1;
                  double value = t.Item1.Item2;
                  string trailingTrivia = t.Item2;

                  if (double.IsInteger(value) && value >= int.MinValue && value <= int.MaxValue)
                      return new LiteralExpression<int>(rawValue, (int)value, trailingTrivia);
                  
                  return new LiteralExpression<double>(rawValue, value, trailingTrivia);
              }));

    /// <summary>
    /// Swallows the whole rest of the input, even when empty, and splits it into a token and its
    /// trailing whitespace. For example, ') x  ' gives the token ') x' and the trivia '  '.
    /// </summary>
    private static readonly FSharpFunc<CharStream<Unit>, Reply<TermExpression>> UnknownExpressionParser
        = Map(ManyChars(_ => true),
              (Func<string, TermExpression>)(t =>
              {
                  string token = t.TrimEnd();
                  string trailingTrivia = t.Substring(token.Length);

                  return new UnknownTokenExpression(token, trailingTrivia);
              }));

    /// <summary>
    /// Resolves an identifier against the model. 'e' is checked first, so it becomes a
    /// NaturalNumberExpression even if a parameter has that name. Parameters are looked up before
    /// convenience functions, so a name known as both becomes a parameter. An unresolved name
    /// becomes an UnknownSymbolExpression rather than a parse failure.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<TermExpression>>
        SymbolParser<TParameter, TConvenienceFunction>(IModelInformation<TParameter, TConvenienceFunction> modelInformation)
        where TParameter : class where TConvenienceFunction : class
    {
        return Map(And(IdentifierParser,
                       TriviaParser),
                   (Func<(string, string), TermExpression>)(t =>
                   {
                       string name = t.Item1;
                       string trailingTrivia = t.Item2;

                       if (name == "e") return new NaturalNumberExpression(trailingTrivia);
                       
                       TParameter? parameter = modelInformation.GetParameter(name);
                       if (parameter is not null)
                           return new ParameterExpression<TParameter>(parameter,
                                                                      modelInformation.GetName,
                                                                      trailingTrivia);
                       
                       TConvenienceFunction? convenienceFunction = modelInformation.GetConvenienceFunction(name);
                       if (convenienceFunction is not null)
                           return new ConvenienceFunctionExpression<TConvenienceFunction>(convenienceFunction,
                                                                                          modelInformation.GetName,
                                                                                          trailingTrivia);
                       
                       return new UnknownSymbolExpression(name, trailingTrivia);
                   }));
    }

    /// <summary>
    /// Parses a complete 'name(argument)' call. AndL drops the bracket characters but keeps every
    /// whitespace run. For 'log (x) ', the parts are name 'log', nameTrivia ' ', empty
    /// argumentLeadingTrivia and trailing ' '. Whitespace just before ')' is consumed by the
    /// recursive expression parser as the argument's own trivia.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<TermExpression>>
        FunctionParser(FSharpFunc<CharStream<Unit>, Reply<TermExpression>> expressionParser)
    {
        return Map(And(AndL(And(And(AndL(And(IdentifierParser,
                                             TriviaParser),
                                         CharP('(')),
                                     TriviaParser),
                                 expressionParser),
                             CharP(')')),
                        TriviaParser),
                   (Func<((((string, string), string), TermExpression), string), TermExpression>)(t =>
                   {
                       string name = t.Item1.Item1.Item1.Item1;
                       string nameTrivia = t.Item1.Item1.Item1.Item2;
                       string argumentLeadingTrivia = t.Item1.Item1.Item2;
                       TermExpression argument = t.Item1.Item2;
                       string trailingTrivia = t.Item2;

                       // Names match case-sensitively, and only log, exp and logit are recognised.
                       // Any other name keeps its argument inside an UnknownFunctionExpression.
                       return name switch
                              {
                                  "log" => new LogarithmExpression(nameTrivia, argumentLeadingTrivia, argument,
                                                                   trailingTrivia),
                                  "exp" => new ExponentialExpression(nameTrivia, argumentLeadingTrivia, argument,
                                                                     trailingTrivia),
                                  "logit" => new LogitExpression(nameTrivia, argumentLeadingTrivia, argument,
                                                                 trailingTrivia),
                                  _ => new UnknownFunctionExpression(name, nameTrivia, argumentLeadingTrivia, argument,
                                                                     trailingTrivia)

                              };
                   }));
    }

    /// <summary>
    /// Handles a call whose ')' is missing, such as 'log(x'. It is tried only after FunctionParser
    /// has failed and been rewound. Nothing after the argument is read.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<TermExpression>>
        FunctionMissingCloseParser(FSharpFunc<CharStream<Unit>, Reply<TermExpression>> expressionParser)
    {
        return Map(And(And(AndL(And(IdentifierParser,
                                    TriviaParser),
                                CharP('(')),
                           TriviaParser),
                       expressionParser),
                   (Func<(((string, string), string), TermExpression), TermExpression>)(t =>
                   {
                       string name = t.Item1.Item1.Item1;
                       string nameTrivia = t.Item1.Item1.Item2;
                       string argumentLeadingTrivia = t.Item1.Item2;
                       TermExpression argument = t.Item2;

                       return new FunctionMissingClosingParenthesisExpression(name,
                                                                              nameTrivia,
                                                                              argumentLeadingTrivia,
                                                                              argument);
                   }));
    }

    /// <summary>
    /// Parses '(' expression ')'. AndR discards the '(' but keeps the whitespace after it as
    /// leading trivia, and the whitespace after ')' becomes trailing trivia.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<TermExpression>>
        ParenthesisParser(FSharpFunc<CharStream<Unit>, Reply<TermExpression>> expressionParser)
    {
        return Map(And(AndL(And(AndR(CharP('('),
                                     TriviaParser),
                                expressionParser),
                            CharP(')')),
                       TriviaParser),
                   (Func<((string, TermExpression), string), TermExpression>)(t =>
                   {
                       string leadingTrivia = t.Item1.Item1;
                       TermExpression innerExpression = t.Item1.Item2;
                       string trailingTrivia = t.Item2;

                       return new ParentheticalExpression(leadingTrivia, innerExpression, trailingTrivia);
                   }));
    }

    /// <summary>
    /// Handles an unclosed bracket such as '(1+2'; it stops right after the inner expression.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<TermExpression>>
        ParenthesisMissingCloseParser(FSharpFunc<CharStream<Unit>, Reply<TermExpression>> expressionParser)
    {
        return Map(And(AndR(CharP('('),
                            TriviaParser),
                       expressionParser),
                   (Func<(string, TermExpression), TermExpression>)(t =>
                   {
                       string leadingTrivia = t.Item1;
                       TermExpression innerExpression = t.Item2;

                       return new MissingClosingParenthesisExpression(leadingTrivia, innerExpression);
                   }));
    }

    /// <summary>
    /// Runs a parser and, on success, also returns the exact text it consumed. It rewinds to the
    /// starting state and reads one character at a time until the state tag matches the one the
    /// parser reached, collecting each character. On failure, only the status and error are passed
    /// on.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<(string, T)>> WithInput<T>(FSharpFunc<CharStream<Unit>, Reply<T>> parser)
        => From<CharStream<Unit>, Reply<(string, T)>>(stream =>
        {
            CharStreamState<Unit> startState = stream.State;
            Reply<T> reply = parser.Invoke(stream);
            CharStreamState<Unit> endState = stream.State;

            if (reply.Status == ReplyStatus.Ok)
            {
                StringBuilder inputStringBuilder = new();
                stream.BacktrackTo(startState);
                while (stream.State.Tag != endState.Tag)
                {
                    inputStringBuilder.Append(stream.Read());
                }

                return new Reply<(string, T)>(reply.Status,
                                              (inputStringBuilder.ToString(), reply.Result),
                                              reply.Error);
            }

            return new Reply<(string, T)>(reply.Status, reply.Error);
        });

    /// <summary>
    /// Turns a successful MissingOperandExpression into an error. The expression parser otherwise
    /// succeeds even where nothing is left. Inside termParser's Many it would keep matching without
    /// progress, but with this wrapper the repetition falls through to UnknownTokenParser or stops.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, Reply<TermExpression>>
        OnlyIfNotMissing(FSharpFunc<CharStream<Unit>, Reply<TermExpression>> parser)
        => From<CharStream<Unit>, Reply<TermExpression>>(s =>
        {
            Reply<TermExpression> parserReply = parser.Invoke(s);
            if (parserReply.Status == ReplyStatus.Ok && parserReply.Result is MissingOperandExpression)
            {
                return new Reply<TermExpression>(ReplyStatus.Error, parserReply.Error);
            }
            
            return parserReply;
        });

    /// <summary>
    /// Uses the FParsec operator overload whose mapping also receives the text parsed after the
    /// symbol, here the trivia; null fills its unit placeholder.
    /// </summary>
    private static InfixOperator<TermExpression, string, Unit> Infix(string op,
                                                                     FSharpFunc<CharStream<Unit>, Reply<string>> triviaParser,
                                                                     int precedence,
                                                                     Associativity associativity,
                                                                     Func<string, TermExpression, TermExpression, TermExpression>
                                                                         createOperator)
        => new(op, triviaParser, precedence, associativity, null, From(createOperator));

    /// <summary>
    /// Works the same way for prefix operators; true marks the operator associative so it may be
    /// applied repeatedly.
    /// </summary>
    private static PrefixOperator<TermExpression, string, Unit> Prefix(string op,
                                                                       FSharpFunc<CharStream<Unit>, Reply<string>> triviaParser,
                                                                       int precedence,
                                                                       Func<string, TermExpression, TermExpression>
                                                                           createOperator)
        => new(op, triviaParser, precedence, true, null, From(createOperator));

    /// <summary>
    /// Runs the given parser, then triggers a debugger break so the stream can be inspected at that
    /// point, and returns the reply unchanged.
    /// </summary>
    private static FSharpFunc<CharStream<Unit>, T> Break<T>(FSharpFunc<CharStream<Unit>, T> parser)
        => From<CharStream<Unit>, T>(s =>
        {
            T result = parser.Invoke(s);
            System.Diagnostics.Debugger.Break();

            return result;
        });

}
