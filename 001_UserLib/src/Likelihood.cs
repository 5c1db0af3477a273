/*
 * Builds one multinomial likelihood from a workspace section and evaluates its log value for a
 * parameter vector. The constructor reads the components in order as label and
 * probability-equation pairs. A component whose first line is empty ends the categories; the next
 * component is the unobserved category's probability, and the one after it names an abundance
 * parameter. Equations are parsed with EquationParser and EquationCreator, and their symbols are
 * merged by name into SymbolsUsed. EvaluateLogLikelihood uses the abundance form when that
 * parameter is set, and caches terms that depend only on the counts.
 */
namespace UserLib;

using System.Text.RegularExpressions;

public class Likelihood
{
    public Likelihood(WorkspaceSection likelihoodSection, List<Parameter> parameters)
    {
        CategoryLabels = new List<string>();
        CategoryProbabilities = new List<IEquation>();
        SymbolsUsed = new List<Symbol>();
        CategoryCounts = new List<double>();
        AbundanceParameter = null;
        var quotePattern = new Regex("\"");
        // Name is the heading from its first double quote onward, trimmed, with every quote
        // removed: a heading of likelihood "Trap A" gives Trap A. With no quote the match fails,
        // Index is 0, and the whole heading is used.
        var index = quotePattern.Match(likelihoodSection.Heading).Index;
        var unparsedString = likelihoodSection.Heading.Substring(index);
        Name = quotePattern.Replace(unparsedString.Trim(), string.Empty);
        var lookingForLabel = true;
        var lookingForNp = false;
        var lookingForAbundanceParameter = false;
        foreach (var component in likelihoodSection.SectionComponents)
        {
            if (lookingForLabel)
            {
                if (string.IsNullOrEmpty(component.ComponentLines.First().Content))
                {
                    lookingForNp = true;
                    lookingForLabel = false;
                    continue;
                }

                CategoryLabels.Add(component.ComponentLines.First().Content);
                // Each label gets a 0.0 count at the same index as its probability, which keeps
                // the three lists aligned.
                CategoryCounts.Add(0.0);
                lookingForLabel = false;
            }
            else if (lookingForNp)
            {
                UnobservedProbability = ParseEquation(component);
                lookingForAbundanceParameter = true;
                lookingForNp = false;
            }
            else if (lookingForAbundanceParameter)
            {
                // find parameter from parameter list
                var parameterName = component.ComponentLines.First().Content;
                var foundParameter = parameters.Find(x => x.Name == parameterName);
                // An unknown name is reported at the component's first line.
                if (foundParameter == null)
                    throw new WorkspaceFileException(component.ComponentLines.First().LineNumber,
                        "Unrecognized parameter name \"" + parameterName + ".\"");
                AbundanceParameter = foundParameter;
                lookingForAbundanceParameter = false;
            }
            else
            {
                CategoryProbabilities.Add(ParseEquation(component));
                lookingForLabel = true;
            }
        }
    }

    public string Name { get; set; }
    public List<string> CategoryLabels { get; set; }
    public List<IEquation> CategoryProbabilities { get; set; }
    public List<Symbol> SymbolsUsed { get; set; }
    public List<double> CategoryCounts { get; set; }
    public Parameter? AbundanceParameter { get; set; }
    public IEquation UnobservedProbability { get; set; }

    /// <summary>
    /// Adds the log-likelihood to value and returns the new total. With abundance N and total count
    /// n, it adds gammln(N+1) - gammln(N-n+1), subtracts the sum of gammln(n_i+1), adds n_i log p_i
    /// for each category, and adds (N-n) log p0. When N &lt; n it returns null, after the factorial
    /// terms have already been subtracted from value.
    /// </summary>
    public double? EvaluateLogLikelihood(ref double value, double[] parameters)
    {
        if (AbundanceParameter != null)
        {
            // LogCountFactorials also totals the counts, so it must run before totalCounts is read
            // below.
            foreach (var factor in LogCountFactorials())
                value -= factor;

            var unobservedCount = AbundanceParameter.Evaluate(parameters) - totalCounts;
            if (unobservedCount < 0.0)
                return null;
            value -= gammln(unobservedCount + 1.0);
            value += gammln(AbundanceParameter.Evaluate(parameters) + 1.0);
            for (var index = 0; index < CategoryCounts.Count; index++)
            {
                // Zero counts are skipped so that a zero probability cannot give 0 * log 0, which
                // is NaN.
                if (CategoryCounts[index] > 0.0)
                    value += CategoryCounts[index] * Math.Log(CategoryProbabilities[index].Evaluate(parameters));
            }

            value += unobservedCount * Math.Log(UnobservedProbability.Evaluate(parameters));
            return value;
        }

        value += LogCombinatorials();
        for (var index = 0; index < CategoryCounts.Count; index++)
        {
            if (CategoryCounts[index] > 0.0)
                value += CategoryCounts[index] * Math.Log(CategoryProbabilities[index].Evaluate(parameters));
        }

        return value;
    }

    /// <summary>
    /// True when the category probabilities, plus the unobserved one in the abundance form, sum to
    /// 1 within 1e-8.
    /// </summary>
    public bool DoesSumToOne(double[] parameterVector)
    {
        var sum = 0.0;
        foreach (var probability in CategoryProbabilities)
        {
            sum += probability.Evaluate(parameterVector);
        }

        if (AbundanceParameter != null)
        {
            sum += UnobservedProbability.Evaluate(parameterVector);
        }

        if (Math.Abs(sum - 1.0) < 0.00000001)
            return true;
        return false;
    }

    /// <summary>
    /// Computed from CategoryCounts on the first call and reused afterwards, so later count changes
    /// are not reflected.
    /// </summary>
    private double LogCombinatorials()
    {
        if (logCombinatorialsCalculated == false)
        {
            var totalCounts = 0.0;
            foreach (var count in CategoryCounts)
            {
                totalCounts += count;
                logCombinatorials -= gammln(count + 1.0);
            }

            logCombinatorials += gammln(totalCounts + 1.0);
            logCombinatorialsCalculated = true;
        }

        return logCombinatorials;
    }

    private List<double> logCountFactorials = [];
    private double logCombinatorials;
    private bool logCombinatorialsCalculated;
    private double totalCounts;
    private bool logCountFactorialsCalculated;

    /// <summary>
    /// Fills logCountFactorials and totalCounts once, on the first call, in CategoryCounts order.
    /// </summary>
    private IEnumerable<double> LogCountFactorials()
    {
        if (logCountFactorialsCalculated == false)
        {
            foreach (var count in CategoryCounts)
            {
                logCountFactorials.Add(gammln(count + 1.0));
                totalCounts += count;
            }

            logCountFactorialsCalculated = true;
        }

        return logCountFactorials;
    }

    /// <summary>
    /// Joins the component's lines and parses them starting at its first line number and column 0,
    /// so parse errors point into the workspace file.
    /// </summary>
    private IEquation ParseEquation(SectionComponent component)
    {
        var equationLines = new List<string>();
        foreach (var line in component.ComponentLines)
        {
            equationLines.Add(line.Content);
        }

        var parseQueue = EquationParser.ParseEquation(equationLines, component.ComponentLines.First().LineNumber, 0);
        var (equation, symbolList) = EquationCreator.CreateEquation(parseQueue);

        // A symbol name already used in this likelihood stays a single Symbol, and the new
        // occurrence's lines are added to it.
        foreach (var symbol in symbolList)
        {
            var foundSymbol = SymbolsUsed.Find(x => x.Name == symbol.Name);
            if (foundSymbol != null)
            {
                foreach (var line in symbol.Lines)
                    foundSymbol.Lines.Add(line);
                // The new node evaluates through the merged symbol, which Model binds.
                symbol.Equation = foundSymbol;
            }
            else
                SymbolsUsed.Add(symbol);
        }

        return equation;
    }

    /// <summary>
    /// Series approximation over the fixed coefficient table. Callers pass count + 1.0, which is at
    /// least 1 for non-negative counts; zero or below throws ArgumentException.
    /// </summary>
    private static double gammln(double xx)
    {
        var coefficients = new double[14]
        {
            57.156235665862923517, -59.597960355475491248, 14.136097974741747174,
            -0.49191381609762019978, .339946499848118887e-4, .465236289270485756e-4,
            -.983744753048795646e-4, .158088703224912494e-3,
            -.210264441724104883e-3, .217439618115212643e-3, -.164318106536763890e-3,
            .844182239838527433e-4, -.261908384015814087e-4,
            .368991826595316234e-5
        };

        if (xx <= 0.0)
            throw new ArgumentException("bad arg in gammln");

        var k = 0;
        var x1 = xx;
        var x2 = xx + 5.2421875;
        x2 = (xx + 0.5) * Math.Log(x2) - x2;
        var sum = .999999999999997092;
        while (k < 14)
        {
            sum += (coefficients[k] / ++x1);
            ++k;
        }

        return x2 + Math.Log(2.5066282746310005 * sum / xx);
    }
}
