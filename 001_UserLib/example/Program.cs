/*
 * Parses the workspace file named by the single command-line argument, builds a model from it and
 * estimates its parameters, then prints a parameter table and a residuals table. Standard errors
 * come from the covariance of the negative log-likelihood taken at the estimates. A wrong argument
 * count or a WorkspaceFileException ends the run with exit code 1, and success returns 0. The
 * estimator must run first, because its Solution feeds both later calculators.
 */
namespace UserLib.Example;
using Solver;

/// <summary>
/// Estimates the text workspace named on the command line and prints each parameter's estimate
/// and standard error, then the residuals.
/// </summary>
public static class Program
{
    private class ConsoleMessageLogger : IMessageLogger
    {
        public void LogMessage(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Progress values are dropped, so only messages reach the console.
        /// </summary>
        public void ReportProgress(double progress)
        {
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: UserLib.Example <workspace file>");
            return 1;
        }

        var parser = new WorkspaceParser();
        Model model;
        // The catch covers both parsing and model construction, so a WorkspaceFileException from
        // either one takes the same exit path.
        try
        {
            using (var sr = new StreamReader(args[0]))
            {
                parser.Parse(new WorkspaceFileReader(sr));
            }
            model = new Model(parser);
        }
        catch (WorkspaceFileException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }

        var estimator = new Estimator();
        estimator.Estimate(new ConsoleMessageLogger(), model, CancellationToken.None);
        var estimates = estimator.Solution;

        var covariance = new CovarianceCalculator(model.EvaluateNegLogLikelihood, estimates);
        covariance.Calculate(CancellationToken.None);

        Console.WriteLine();
        Console.WriteLine($"{"Parameter",-20} {"Estimate",12} {"Std. error",12}");
        foreach (var parameter in model.Parameters)
        {
            // The diagonal holds each parameter's variance, so a variance of 0.0004 prints as a
            // standard error of 0.0200.
            var standardError = Math.Sqrt(covariance.CovarianceMatrix[parameter.Index, parameter.Index]);
            Console.WriteLine($"{parameter.Name,-20} {estimates[parameter.Index],12:F4} {standardError,12:F4}");
        }

        var residuals = new ResidualsCalculator();
        residuals.Calculate(model, estimates, CancellationToken.None);

        Console.WriteLine();
        Console.WriteLine($"{"Category",-20} {"Observed",12} {"Expected",12} {"Anscombe",12}");
        for (var i = 0; i < residuals.Categories.Count; i++)
        {
            Console.WriteLine($"{residuals.Categories[i],-20} {residuals.Observed[i],12:F2} {residuals.Expected[i],12:F2} {residuals.AnscombeResiduals[i],12:F4}");
        }

        return 0;
    }
}
