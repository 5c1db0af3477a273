/*
 * Fits the model's parameters by minimizing its negative log-likelihood with Optimizer, configured
 * from the model's Fletch settings and started from ParameterSeeds. Progress and messages go to
 * the logger, and cancellation is checked after every solve by throwing
 * OperationCanceledException. A final value of double.MaxValue counts as failure and ends the run.
 * When UsePreviousEstimatesAsSeeds is set, the solve is repeated until two successive final values
 * are within OptimizerEndingCriterion.
 */
namespace UserLib;
using Solver;

public class Estimator
{
    public void Estimate(IMessageLogger messageLogger, Model model, CancellationToken cancellationToken)
    {
        var seeds = model.ParameterSeeds;

        var fletch = new Optimizer();
        fletch.MaxIterations = model.FletchMaxIterations;
        fletch.StepSize = model.FletchStepSize;
        fletch.Precision = model.FletchPrecision;

        // Solution refers to the same array as seeds rather than a copy, and each Solve call below
        // is given that same array.
        Solution = seeds;
        messageLogger.ReportProgress(0.0);
        messageLogger.LogMessage("Estimating parameters...");
        double oldValue = model.EvaluateNegLogLikelihood(seeds);
        cancellationToken.ThrowIfCancellationRequested();
        messageLogger.ReportProgress(0.2);
        messageLogger.LogMessage("Starting function value: " + oldValue);
        fletch.Solve(model.EvaluateNegLogLikelihood, seeds);
        double newValue = fletch.Value;
        cancellationToken.ThrowIfCancellationRequested();
        messageLogger.ReportProgress(0.4);
        messageLogger.LogMessage("Ending function value: " + newValue);
        messageLogger.LogMessage("Number of iterations: " + fletch.NumIterations);
        
        // Failure here returns before any re-estimation, setting progress to 1.0 without the
        // completion message.
        if (newValue == double.MaxValue)
        {
            messageLogger.ReportProgress(1.0);
            messageLogger.LogMessage("Estimation failed, unable to optimize function.");
            return;
        }

        // Example: with a criterion of 1e-6, final values 10.5 and 10.4999995 differ by 5e-7, so
        // the loop is not entered.
        if (model.UsePreviousEstimatesAsSeeds)
        {
            messageLogger.LogMessage("Re-estimating...");
            fletch.Solve(model.EvaluateNegLogLikelihood, seeds);
            double latestValue = fletch.Value;
            cancellationToken.ThrowIfCancellationRequested();
            messageLogger.ReportProgress(0.6);
            messageLogger.LogMessage("Ending function value: " + latestValue);
            messageLogger.LogMessage("Number of iterations: " + fletch.NumIterations);
            
            // newValue holds the previous run's value and latestValue the latest. A NaN value
            // makes this comparison false and stops the loop. Otherwise only cancellation or a
            // MaxValue result ends it.
            while (Math.Abs(newValue - latestValue) > model.OptimizerEndingCriterion)
            {
                messageLogger.LogMessage("Re-estimating...");
                newValue = latestValue;
                fletch.Solve(model.EvaluateNegLogLikelihood, seeds);
                latestValue = fletch.Value;
                cancellationToken.ThrowIfCancellationRequested();
                messageLogger.ReportProgress(0.8);
                messageLogger.LogMessage("Ending function value: " + latestValue);
                messageLogger.LogMessage("Number of interations: " + fletch.NumIterations);
           
                if (latestValue == double.MaxValue)
                {
                    messageLogger.ReportProgress(1.0);
                    messageLogger.LogMessage("Estimation failed, unable to optimize function.");
                    return;
                }
            }
        }

        messageLogger.ReportProgress(1.0);
        messageLogger.LogMessage("Estimation complete.");
    }

    public double[] Solution { get; set; }
}
