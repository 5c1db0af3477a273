/*
 * Runs the workspace pipeline end to end on small inline texts. WorkspaceParser splits the text
 * into sections, a Model is built from them, and Estimator minimises the model's negative
 * log-likelihood. CovarianceCalculator, FunctionVariance, ResidualsCalculator and
 * DimensionCalculator then work from the model and its solution. Read, Build and Estimate chain
 * these stages in that order for every test. Groups is two independent binomials, so its expected
 * estimates and standard errors follow directly from the counts. Capture adds an unnamed category
 * whose count is N minus the observed total.
 */
using System.Globalization;
using System.Text;
using MathNet.Numerics;
using Solver;
using UserLib;
using Xunit;

namespace UserLib.Tests;

public class UserLibTests
{
    const string Groups = """
        # two groups
        parameters
        s1, s2;

        variables
        diff = s1 - s2,
        sq = s1 ^ 2, # power
        pw = s1 ^ s2;

        likelihood "groupA"
        aliveA, s1,
        deadA, 1 - s1;

        likelihood "groupB"
        aliveB, s2,
        deadB, 1 - s2;

        optimizer
        fletch, usePreviousEstimatesAsSeeds = no,
        calculateCovariance = yes;

        parameterSeeds
        s1 = 0.5,
        s2 = 0.5;

        aliveA : 30
        deadA : 20
        aliveB : 12
        deadB : 28
        """;

    // Two-sample capture with abundance N: p is used in several formulas.
    const string Capture = """
        parameters
        p, N;
        variables;
        likelihood "pop"
        10, p * (1 - p),
        01, (1 - p) * p,
        11, p * p,
        , (1 - p) ^ 2, N;
        optimizer
        fletch;
        parameterSeeds
        p = 0.5, N = 100;
        10 : 30
        01 : 30
        11 : 20
        """;

    static WorkspaceParser Read(string text)
    {
        var parser = new WorkspaceParser();
        // Parses from an in-memory UTF-8 stream, so no file is needed, and returns the parser with
        // its sections filled in.
        parser.Parse(new WorkspaceFileReader(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)))));
        return parser;
    }

    static Model Build(string text) => new Model(Read(text));

    /// <summary>
    /// Runs the estimator with a logger that discards messages and with no cancellation. Solution
    /// holds the estimates in the order the parameters are declared.
    /// </summary>
    static (Model, double[]) Estimate(IWorkspaceParser parser)
    {
        var model = new Model(parser);
        var estimator = new Estimator();
        estimator.Estimate(new NullMessageLogger(), model, CancellationToken.None);
        return (model, estimator.Solution);
    }

    [Fact]
    public void ReadsSections()
    {
        var sections = Read(Groups).WorkspaceSections;
        // The count lines at the end have no heading, yet they come back as a categoryCounts
        // section placed last.
        Assert.Equal(["parameters", "variables", "likelihood \"groupA\"", "likelihood \"groupB\"", "optimizer", "parameterSeeds", "categoryCounts"],
            sections.Select(s => s.Heading));
        // Each category name and each formula is its own component, without the trailing comma or
        // semicolon.
        Assert.Equal(["aliveA", "s1", "deadA", "1 - s1"], sections[2].SectionComponents.Select(c => c.ComponentLines.Single().Content));
        Assert.Equal(10, sections[2].StartingLineNumber);
        // Four category names plus four counts give eight components.
        Assert.Equal(8, sections[6].SectionComponents.Count);
    }

    [Fact]
    public void BuildsModel()
    {
        var model = Build(Groups);
        Assert.Equal(["s1", "s2"], model.Parameters.Select(p => p.Name));
        Assert.Equal(["diff", "sq", "pw"], model.ConvenienceFunctions.Select(f => f.Name));
        Assert.Equal("groupB", model.Likelihoods[1].Name);
        // deadB is the second category of groupB, so its index within that likelihood is 1.
        Assert.Equal(1, model.CategoryCountsMap["deadB"]);
        Assert.Equal([12.0, 28.0], model.Likelihoods[1].CategoryCounts);
        // Probability 1 is "1 - s1", so s1 = 0.7 gives 0.3; s2 = 0.2 plays no part.
        Assert.Equal(0.3, model.Likelihoods[0].CategoryProbabilities[1].Evaluate([0.7, 0.2]), 10);
        Assert.Equal([0.5, 0.5], model.ParameterSeeds);
    }

    // Literals read the same in a culture with a decimal comma.
    [Theory]
    [InlineData("1.0 - s1;")]
    [InlineData("1 - s1 + 1e-5 - 1E+5 * 1e-10;")]
    public void ReadsNumberLiterals(string probability)
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so culture-dependent parsing would misread 1.0 or
        // 1e-5.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The second literal reduces to 1 - s1 + 1e-5 - 1e-5, since 1E+5 * 1e-10 = 1e-5, so
            // both cases evaluate to 0.3 at s1 = 0.7.
            Assert.Equal(0.3, Build(Groups.Replace("1 - s1;", probability)).Likelihoods[0].CategoryProbabilities[1].Evaluate([0.7, 0.2]), 10);
        }
        finally
        {
            // Restoring the culture keeps the change from reaching other tests on the same thread.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ReadsCategoryCountsFile()
    {
        var model = Build(Groups);
        var path = Path.GetTempFileName();
        // The counts are listed out of order, so they must be matched by category name, not by
        // position.
        File.WriteAllText(path, "categoryCounts\ndeadA, 19,\naliveA, 31;\n");
        var file = new CategoryCountsFile();
        file.Parse(path);
        File.Delete(path);
        model.SetCategoryCounts(new CategoryCountsCreator(file.CategoryCountsSection));
        // groupA lists aliveA before deadA, so 31 and 19 appear reversed relative to the file.
        Assert.Equal([31.0, 19.0], model.Likelihoods[0].CategoryCounts);
    }

    [Fact]
    public void EvaluatesLogLikelihood()
    {
        var model = Build(Capture);
        // At p = 0.5 all four cell probabilities equal 0.25.
        double q = Math.Log(0.25);
        // Multinomial log-likelihood with N = 100: ln 100! minus ln 30! twice for cells 10 and 01,
        // ln 20! for cell 11, ln 20! for the unobserved 100 - 80 = 20, plus 100 ln 0.25.
        double expected = SpecialFunctions.GammaLn(101) - SpecialFunctions.GammaLn(21) - 2 * SpecialFunctions.GammaLn(31)
            - SpecialFunctions.GammaLn(21) + 100 * q;
        Assert.Equal(-expected, model.EvaluateNegLogLikelihood([0.5, 100]), 8);
        // At p = 0.3 the cells are 0.21, 0.21, 0.09 and 0.49, which sum to 1.
        Assert.True(model.Likelihoods[0].DoesSumToOne([0.3, 100]));
        // N = 79 is below the observed total of 80, and the model returns double.MaxValue instead
        // of a finite value.
        Assert.Equal(double.MaxValue, model.EvaluateNegLogLikelihood([0.5, 79]));
    }

    [Fact]
    public void EstimatesParameters()
    {
        var (_, solution) = Estimate(Read(Groups));
        // The expected values are the binomial maxima 30/50 and 12/40.
        Assert.Equal(0.6, solution[0], 4);
        Assert.Equal(0.3, solution[1], 4);
    }

    [Fact]
    public void OptimizerMinimisesRosenbrock()
    {
        var optimizer = new Optimizer { MaxIterations = 20000, Precision = 1e-10, StepSize = 1e-7 };
        double[] x = [-1.2, 1];
        // Rosenbrock's function has its minimum 0 at (1, 1), and (-1.2, 1) is its usual start.
        // Solve updates x in place, since the assertions read x afterwards.
        optimizer.Solve(v => Math.Pow(1 - v[0], 2) + 100 * Math.Pow(v[1] - v[0] * v[0], 2), x);
        Assert.Equal(1, x[0], 3);
        Assert.Equal(1, x[1], 3);
        Assert.True(optimizer.Value < 1e-6);
    }

    [Fact]
    public void CalculatesStandardErrors()
    {
        var (model, solution) = Estimate(Read(Groups));
        var calculator = new CovarianceCalculator(model.EvaluateNegLogLikelihood, solution);
        calculator.Calculate(CancellationToken.None);
        // Each binomial variance is p(1 - p)/n: 0.6·0.4/50 = 0.0048 gives 0.0693, and 0.3·0.7/40 =
        // 0.00525 gives 0.0725.
        Assert.Equal(0.0693, Math.Sqrt(calculator.CovarianceMatrix[0, 0]), 4);
        Assert.Equal(0.0725, Math.Sqrt(calculator.CovarianceMatrix[1, 1]), 4);
        // s1 and s2 sit in separate likelihoods, so their covariance is zero.
        Assert.Equal(0, calculator.CovarianceMatrix[0, 1], 5);
    }

    [Fact]
    public void CalculatesFunctionVariance()
    {
        var (model, solution) = Estimate(Read(Groups));
        var calculator = new CovarianceCalculator(model.EvaluateNegLogLikelihood, solution);
        calculator.Calculate(CancellationToken.None);
        double? Variance(int i) => FunctionVariance.Calculate(model.ConvenienceFunctions[i], calculator.CovarianceMatrix, model.Parameters, solution);
        // diff = s1 - s2 with zero covariance has variance 0.0048 + 0.00525 = 0.01005, giving a
        // standard error of 0.1002.
        Assert.Equal(0.1002, Math.Sqrt(Variance(0).Value), 4);
        // sq = s1^2 has gradient 2·s1 = 1.2, so its variance is 1.44 · 0.0048 = 0.006912, giving a
        // standard error of 0.0831.
        Assert.Equal(0.0831, Math.Sqrt(Variance(1).Value), 4);
        // For pw = s1 ^ s2 the calculation yields null rather than a number.
        Assert.Null(Variance(2));
    }

    [Fact]
    public void CalculatesResiduals()
    {
        var residuals = new ResidualsCalculator();
        residuals.Calculate(Build(Capture), [0.5, 100], CancellationToken.None);
        // The unnamed category gets a label built from the likelihood name.
        Assert.Equal(["10", "01", "11", "\"pop\" unobserved"], residuals.Categories);
        // Its observed count is N minus the observed total: 100 - 80 = 20.
        Assert.Equal([30.0, 30, 20, 20], residuals.Observed);
        // Each expected count is N · 0.25 = 25.
        Assert.Equal([25.0, 25, 25, 25], residuals.Expected);
        // This value equals 1.5·(20^(2/3) − 25^(2/3))/25^(1/6) ≈ -1.0367.
        Assert.Equal(-1.0367, residuals.AnscombeResiduals[3], 4);
    }

    [Fact]
    public void CalculatesDimension()
    {
        // Capture declares two parameters, p and N, yet the expected dimension is 1.
        Assert.Equal(1, DimensionCalculator.CalculateDimension(Build(Capture)));
    }

    /// <summary>
    /// Columns are zero-based within the formula: in "1 s2" the stray s2 is at column 2. A formula
    /// that runs on to a new line reports that line with column 0.
    /// </summary>
    [Theory]
    [InlineData("parameterSeeds", "profileLikelihoodRequests", "\"parameterSeeds\" section missing.")]
    [InlineData("deadA, 1 - s1;", "deadA, 1 - t1;", "Undefined symbol \"t1\" at line 12.")]
    [InlineData("aliveB, s2,", "aliveB, t2\n* 2,", "Undefined symbol \"t2\" at line 15.")]
    [InlineData("deadB, 1 - s2;", "deadB, 1 s2;", "Invalid syntax at line 16, column 2.")]
    [InlineData("deadB, 1 - s2;", "deadB, 1 - s2\ns1;", "Invalid syntax at line 17, column 0.")]
    [InlineData("s2 = 0.5;", "s2 = x;", "Invalid parameter seed specification at line 24.")]
    [InlineData("deadB : 28", "deadC : 28", "Undefined category \"deadC\" at line 29.")]
    public void ReportsWorkspaceErrors(string text, string replacement, string message)
    {
        // Checks that each pattern occurs in Groups, so a stale pattern fails here rather than as
        // a missing exception.
        Assert.Contains(text, Groups);
        Assert.Equal(message, Assert.Throws<WorkspaceFileException>(() => Build(Groups.Replace(text, replacement))).Message);
    }

    [Fact]
    public void EstimatesDesktopSnapshot()
    {
        // Builds a section directly, with one single-line component per string, without parsing
        // any text.
        static WorkspaceSection Section(string heading, params string[] components) => new WorkspaceSection
        {
            Heading = heading,
            SectionComponents = [.. components.Select(c => new SectionComponent { ComponentLines = [new ComponentLine { Content = c }] })]
        };
        // The sections come in a different order from the text form, the headings use the
        // "likelihood: ..." form, and counts alternate name and value. s2 is a variable fixed at
        // 0.3, so only s1 is estimated.
        var parser = new WorkspaceParser
        {
            WorkspaceSections =
            [
                Section("parameters", "s1"),
                Section("variables", "s2 = 0.3", "diff = s1 - s2"),
                Section("optimizer", "fletch", "usePreviousEstimatesAsSeeds = yes", "calculateCovariance = yes",
                    "maxIterations = 20000", "precision = 1E-06", "stepSize = 1E-06"),
                Section("parameterSeeds", "s1 = 0.5"),
                Section("categoryCounts", "aliveA", "30", "deadA", "20", "aliveB", "12", "deadB", "28"),
                Section("likelihood: \"groupA\"", "aliveA", "exp(log(s1))", "deadA", "1 - s1"),
                Section("likelihood: \"groupB\"", "aliveB", "s2", "deadB", "1 - s2"),
            ]
        };
        var (model, solution) = Estimate(parser);
        // The single estimate is 30/50, because "exp(log(s1))" equals s1 in value.
        Assert.Equal(0.6, solution.Single(), 4);
        // The names come out without the colon and the quotes.
        Assert.Equal(["groupA", "groupB"], model.Likelihoods.Select(l => l.Name));
        // Index 1 is diff, since the s2 variable comes first: 0.6 - 0.3 = 0.3.
        Assert.Equal(0.3, model.ConvenienceFunctions[1].Evaluate(solution), 4);
    }
}
