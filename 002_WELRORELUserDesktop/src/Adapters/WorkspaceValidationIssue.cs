using System;

namespace WELROREL.User.Desktop.Adapters;

/// <summary>
/// A workspace validation issue
/// </summary>
public class WorkspaceValidationIssue : IDocumentSourceProvider
{
    /// <summary>
    /// A default constructor for a placeholder issue, mostly to display messages in the validation tree panel
    /// </summary>
    public WorkspaceValidationIssue()
    {
        // Placeholder issues have no source: Source and DocumentSource are null, so selecting one
        // gives no location for the caret. WithFragment casts DocumentSource and passes Source on,
        // so it is meant only for issues built by the factories.
        Severity = ValidationIssueSeverity.None;
        // A dash marks a code that belongs to no real check.
        Code = "-";
        // Data is never null: it is an empty array here, and params gives an empty array when a
        // factory passes no message values, as in EX0004 or L0002.
        Data = [];
        Source = null;
        // Empty rather than null, in line with SourceName being empty when there is no name.
        SourceName = string.Empty;
        DocumentSource = null;
    }

    /// <summary>
    /// Base constructor shared by all factories. It points DocumentSource at the whole source.
    /// Every other private overload chains here and then replaces DocumentSource with a narrower
    /// fragment. Factories pick an overload by the position of the IDocumentSource argument. With
    /// one string before it, that string is only the source name, as in L0001, L0002 and OS0001.
    /// With two strings, the first is a target property and the second is the source name. Keep
    /// this order when adding a factory, since swapping the strings still compiles.
    /// </summary>
    private WorkspaceValidationIssue(ValidationIssueSeverity severity, string code, string sourceName,
        IDocumentSource source, params string[] data)
    {
        Severity = severity;
        // Codes are prefixed by area: P for parameters, EX for expressions, CF for convenience
        // functions, LC and L for likelihoods, and OS for optimizer settings.
        Code = code;
        Data = data;
        Source = source;
        SourceName = sourceName;
        // Default fragment with no target, so selecting the issue leads to the source as a whole.
        DocumentSource = new DocumentFragment(source);
    }
    
    /// <summary>
    /// Target is a property name on the source, such as "Definition", "Seed" or "MaxIterations",
    /// and it comes before the source name. The parameter, convenience function and Fletch settings
    /// factories use this overload.
    /// </summary>
    private WorkspaceValidationIssue(ValidationIssueSeverity severity, string code, string target, string sourceName,
        IDocumentSource source, params string[] data)
        : this(severity, code, sourceName, source, data)
    {
        // Runs after the chained constructor, so this narrower fragment replaces the whole-source
        // one.
        DocumentSource = new DocumentFragment(source, target);
    }
    
    /// <summary>
    /// The fragment is untyped and handed straight to DocumentFragment. Expression factories and
    /// the self-reference factory pass an (offset, length) tuple, with length 0 for a position
    /// between tokens, such as a missing operator or operand. Likelihood category factories instead
    /// pass a ("Categories", category, null) tuple that names the list entry rather than a text
    /// range.
    /// </summary>
    private WorkspaceValidationIssue(ValidationIssueSeverity severity, string code, string target, object fragment, string sourceName,
        IDocumentSource source, params string[] data)
        : this(severity, code, sourceName, source, data)
    {
        // The tuple is boxed here, so its shape is checked only where the fragment is read back.
        DocumentSource = new DocumentFragment(source, target, fragment);
    }
    
    /// <summary>
    /// Takes a ready-made fragment and uses it unchanged. WithFragment relies on this to carry
    /// Severity, Code, SourceName, Source and Data over to the copy.
    /// </summary>
    private WorkspaceValidationIssue(ValidationIssueSeverity severity, string code, DocumentFragment fragment, string sourceName,
        IDocumentSource source, params string[] data)
        : this(severity, code, sourceName, source, data)
    {
        // Replaces the whole-source fragment that the chained constructor built from source.
        DocumentSource = fragment;
    }

    /// <summary>
    /// The severity of the issue
    /// </summary>
    public ValidationIssueSeverity Severity { get; }
    
    /// <summary>
    /// The code for this validation issue
    /// </summary>
    public string Code { get; }
    
    /// <summary>
    /// The data added to the message of the error
    /// </summary>
    public string[] Data { get; }
    
    /// <summary>
    /// The source of the issue, which is a tree item
    /// </summary>
    public IDocumentSource? Source { get; }
    
    /// <summary>
    /// The document source (with a fragment if target is valid) referring to the source of the issue, used to place the
    /// caret when the item is selected in the validation panel
    /// </summary>
    public object? DocumentSource { get; }

    /// <summary>
    /// The name of the source if it has one, empty otherwise
    /// </summary>
    public string SourceName { get; }

    /// <summary>
    /// Creates an error issue when the seed value of a parameter is not a valid number
    /// </summary>
    /// <param name="parameter">The parameter with the issue</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue InvalidGenericParameterSeed(ModelParameter parameter) =>
        new(ValidationIssueSeverity.Error, "P0001", nameof(parameter.Seed), parameter.Name, parameter, parameter.Seed);
    
    /// <summary>
    /// Creates an error issue when the fixed value of a parameter is not a valid number
    /// </summary>
    /// <param name="parameter">The parameter with the issue</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue InvalidFixedParameterValue(ModelParameter parameter) =>
        new(ValidationIssueSeverity.Error, "P0002", nameof(parameter.FixedValue), parameter.Name, parameter, parameter.FixedValue);

    /// <summary>
    /// Creates an error issue when the seed value of an abundance parameter is not a valid number
    /// </summary>
    /// <param name="parameter">The parameter with the issue</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue InvalidAbundanceParameterSeed(ModelParameter parameter) =>
        new(ValidationIssueSeverity.Error, "P0003", nameof(parameter.Seed), parameter.Name, parameter, parameter.Seed);
    
    /// <summary>
    /// Creates an error issue when a token in an expression is not recognized
    /// Inputs and convenience function references are considered valid tokens
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="length">The length in characters of the expression</param>
    /// <param name="token">The incorrect token</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue UnknownTokenInExpression(IDocumentSource source, string name, string target,
        int offset, int length, string token) =>
        new(ValidationIssueSeverity.Error, "EX0001", target, (offset, length), name, source, token);
    
    /// <summary>
    /// Creates an error issue when a symbol in an expression is not a recognized constant or function
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="length">The length in characters of the expression</param>
    /// <param name="symbol">The incorrect token</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue UnknownSymbolInExpression(IDocumentSource source, string name, string target,
        int offset, int length, string symbol) =>
        new(ValidationIssueSeverity.Error, "EX0002", target, (offset, length), name, source, symbol);

    /// <summary>
    /// Creates an error issue when a function in an expression is not recognized
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="length">The length in characters of the expression</param>
    /// <param name="functionName">The incorrect function name</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue UnknownFunctionInExpression(IDocumentSource source, string name,
        string target, int offset, int length, string functionName) =>
        new(ValidationIssueSeverity.Error, "EX0003", target, (offset, length), name, source, functionName);
    
    /// <summary>
    /// Creates an error issue when a closing parentheses is expected in an expression
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="length">The length in characters of the expression</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue MissingClosingParenthesisInExpression(IDocumentSource source, string name, string target,
        int offset, int length) =>
        new(ValidationIssueSeverity.Error, "EX0004", target, (offset, length), name, source);
    
    /// <summary>
    /// Creates an error issue when an operator is missing in an expression
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="left">The expression with parentheses on the left side of the missing operator</param>
    /// <param name="right">The expression with parentheses on the right side of the missing operator</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue MissingOperatorInExpression(IDocumentSource source, string name, string target,
        int offset, string left, string right) =>
        new(ValidationIssueSeverity.Error, "EX0005", target, (offset, 0), name, source, LeadingEllipsis(left.Trim(), 10), TrailingEllipsis(right.Trim(), 10));
    
    /// <summary>
    /// Creates an error issue when an expression involving an operator lacks its left operand
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="expression">The expression with parentheses after the operator</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue MissingLeftOperandInExpression(IDocumentSource source, string name, string target,
        int offset, string expression) =>
        new(ValidationIssueSeverity.Error, "EX0006", target, (offset, 0), name, source, TrailingEllipsis(expression, 10));
    
    /// <summary>
    /// Creates an error issue when an expression involving an operator lacks its right operand
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="expression">The expression with parentheses before the operator</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue MissingRightOperandInExpression(IDocumentSource source, string name, string target,
        int offset, string expression) =>
        new(ValidationIssueSeverity.Error, "EX0007", target, (offset, 0), name, source, LeadingEllipsis(expression, 10));

    /// <summary>
    /// Creates an error issue when an expression involving a function lacks an argument
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <param name="functionName">The incorrect function name</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue MissingFunctionArgumentInExpression(IDocumentSource source, string name, string target,
        int offset, int length, string functionName) =>
        new(ValidationIssueSeverity.Error, "EX0008", target, (offset, length), name, source, functionName);
    
    /// <summary>
    /// Creates an error issue when an expression involving a function and delimiters that indicate an argument is
    /// missing
    /// </summary>
    /// <param name="source">The document source</param>
    /// <param name="name">The name of the source, e.g. of a likelihood or convenience funciton that contains the expression</param>
    /// <param name="target">The target property in the document where the expression is found</param>
    /// <param name="offset">The position in the document where the expression is found</param>
    /// <returns>The generated issue</returns>
    public static WorkspaceValidationIssue EmptyParenthesisInExpression(IDocumentSource source, string name, string target,
        int offset, int length) =>
        new(ValidationIssueSeverity.Error, "EX0009", target, (offset, length), name, source);
    
    /// <summary>
    /// Creates an error issue when a convenience function lacks a definition
    /// </summary>
    /// <param name="function">The convenience function</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue EmptyDefinitionInConvenienceFunction(ModelConvenienceFunction function) =>
        new(ValidationIssueSeverity.Error, "CF0001", "Definition", function.Name, function);

    /// <summary>
    /// Creates an error issue when two convenience functions are directly or indirectly circular, i.e. their definitions contain references to each other
    /// </summary>
    /// <param name="function">The convenience function</param>
    /// <param name="otherFunction">The other convenience function</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue CircularReferenceInConvenienceFunction(ModelConvenienceFunction function,
        ModelConvenienceFunction otherFunction) =>
        new(ValidationIssueSeverity.Error, "CF0002", "Definition", function.Name, function, function.Name, otherFunction.Name);
    
    /// <summary>
    /// Creates an error issue when a convenience function is self-referential, i.e. its definition contains a reference
    /// to the convenience function itself.
    /// </summary>
    /// <param name="function">The convenience function</param>
    /// <param name="offset">The position of the self-reference in the definition</param>
    /// <param name="length">The length of the self-reference token</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue SelfReferenceInConvenienceFunction(ModelConvenienceFunction function, int offset, int length) =>
        new(ValidationIssueSeverity.Error, "CF0003", "Definition", (offset, length), function.Name, function);
    
    /// <summary>
    /// Creates an error issue when a category in a likelihood function lacks a status label
    /// </summary>
    /// <param name="likelihood">The likelihood function</param>
    /// <param name="category">The category</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue EmptyLabelInLikelihoodCategory(ModelLikelihood likelihood, LikelihoodCategory category) =>
        new(ValidationIssueSeverity.Error, "LC0001", "Categories", ("Categories", category, (object?)null), likelihood.Name, likelihood);

    
    /// <summary>
    /// Creates an error issue when a category in a likelihood function lacks the count or probability values
    /// </summary>
    /// <param name="likelihood">The likelihood function</param>
    /// <param name="category">The category</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue EmptyProbabilityInLikelihoodCategory(ModelLikelihood likelihood, LikelihoodCategory category) =>
        new(ValidationIssueSeverity.Error, "LC0002", "Categories", ("Categories", category, (object?)null), likelihood.Name, likelihood);

    
    /// <summary>
    /// Creates an error issue when a category in a likelihood function lacks an invalid value for the counts
    /// </summary>
    /// <param name="likelihood">The likelihood function</param>
    /// <param name="category">The category</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue InvalidCountsValueForLikelihoodCategory(ModelLikelihood likelihood, LikelihoodCategory category) =>
        new(ValidationIssueSeverity.Error, "LC0003", "Categories", ("Categories", category, (object?)null), likelihood.Name, likelihood, category.Label, category.Counts);
    
    /// <summary>
    /// Creates an error issue when the probabilities of a likelihood function do not sum one
    /// </summary>
    /// <param name="likelihood">The likelihood function</param>
    /// <param name="sum">The sum of the probabilities</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue LikelihoodProbabilitiesDoNotSumToOne(ModelLikelihood likelihood, string sum) =>
        new(ValidationIssueSeverity.Error, "L0001", likelihood.Name, likelihood, sum);
    
    /// <summary>
    /// Creates an error issue when the no abundance parameter is defined for a likelihood function
    /// </summary>
    /// <param name="likelihood">The likelihood function</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue AbundanceParameterMissingInLikelihood(ModelLikelihood likelihood) =>
        new(ValidationIssueSeverity.Error, "L0002", likelihood.Name, likelihood);
    
    /// <summary>
    /// Creates an error issue when the custom profile likelihood estimation precision is not a valid number
    /// </summary>
    /// <param name="optimizerSettings">The optimizer settings</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue InvalidCustomProfileLikelihoodEstimationPrecision(WorkspaceOptimizerSettings optimizerSettings) =>
        new(ValidationIssueSeverity.Error, "OS0001", "Optimizer Settings", optimizerSettings, optimizerSettings.CustomPrecision);
    
    /// <summary>
    /// Creates an error issue when the number of maximum iterations is not a valid positive integer in the Fletch optimizer settings
    /// </summary>
    /// <param name="optimizerSettings">The optimizer settings</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue InvalidMaximumFletchIterations(WorkspaceOptimizerSettings optimizerSettings) =>
        new(ValidationIssueSeverity.Error, "OS0002", nameof(FletchOptimizerSettings.MaxIterations), "Optimizer Settings", optimizerSettings, optimizerSettings.FletchSettings.MaxIterations);
    
    /// <summary>
    /// Creates an error issue when the precision is not a valid positive number in the Fletch optimizer settings
    /// </summary>
    /// <param name="optimizerSettings">The optimizer settings</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue InvalidFletchPrecision(WorkspaceOptimizerSettings optimizerSettings) =>
        new(ValidationIssueSeverity.Error, "OS0003", nameof(FletchOptimizerSettings.Precision), "Optimizer Settings", optimizerSettings, optimizerSettings.FletchSettings.Precision);
    
    /// <summary>
    /// Creates an error issue when the step size is not a valid positive number in the Fletch optimizer settings
    /// </summary>
    /// <param name="optimizerSettings">The optimizer settings</param>
    /// <returns>The created issue</returns>
    public static WorkspaceValidationIssue InvalidFletchStepSize(WorkspaceOptimizerSettings optimizerSettings) =>
        new(ValidationIssueSeverity.Error, "OS0004", nameof(FletchOptimizerSettings.StepSize), "Optimizer Settings", optimizerSettings, optimizerSettings.FletchSettings.StepSize);
    
    /// <summary>
    /// Creates a new validation issue for a potentially different target, used to map issues from parameters into generic items found in the document
    /// </summary>
    /// <param name="transform">The transform for the document source</param>
    /// <returns>The new validation issue</returns>
    public WorkspaceValidationIssue WithFragment(Func<DocumentFragment, DocumentFragment> transform) =>
        new(Severity, Code, transform((DocumentFragment)DocumentSource!), SourceName, Source!, Data);
    
    /// <summary>
    /// Keeps the end of the text and marks the cut at the front, so the part next to the error
    /// position survives. This is why it is used for the left side of a missing operator and for
    /// the expression before a missing right operand. When shortened, the result is exactly
    /// maxLength characters. With maxLength 10, a 15-character text keeps its last 7 characters
    /// after "...". Text at or under maxLength is returned as is. maxLength must be at least 3, or
    /// the range start passes the end of the text.
    /// </summary>
    private static string LeadingEllipsis(string text, int maxLength)
    {
        return text.Length > maxLength ? "..." + text[(text.Length - maxLength + 3)..] : text;
    }
    
    /// <summary>
    /// Keeps the start of the text and marks the cut at the end, for text that follows the error
    /// position. With maxLength 10, a 15-character text becomes its first 7 characters plus "...",
    /// 10 characters in all. Text at or under maxLength is returned as is. A maxLength below 3
    /// gives a negative range end and throws.
    /// </summary>
    private static string TrailingEllipsis(string text, int maxLength)
    {
        return text.Length > maxLength ? text[..(maxLength - 3)] + "..." : text;
    }
}
