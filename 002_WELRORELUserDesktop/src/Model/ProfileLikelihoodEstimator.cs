/*
 * Finds a lower and an upper bound on the value of an equation over fitted parameters by profiling
 * a likelihood function. CalculateBoundsAsync runs two background searches, lower first, and
 * passes the Lagrange multiplier the lower search ends with into the upper one. Each search starts
 * at the equation's value at the estimates and moves a constrained value away from it, halving the
 * step whenever the direction reverses, until the step reaches a target size. For each value
 * tried, CalculateLikelihoodRatio minimises the likelihood plus a penalty that ties the equation
 * to that value, and compares the result with the given quantile.
 */
using WELROREL.User.Desktop.Extensions;
using Solver;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using UserLib;
using static System.Math;

namespace WELROREL.User.Desktop.Model
{
    public static class ProfileLikelihoodEstimator
    {
        public static readonly double Confidence01 = 6.634896601021215;
        public static readonly double Confidence05 = 3.841458820694129;
        public static readonly double Confidence10 = 2.705543454095414;

        /// <summary>
        /// Estimates above this in size start with a step of 40% of their size. All others start with 10%.
        /// </summary>
        private const double MLEStepSizeThreshold = 1e3;
        /// <summary>
        /// More than this many failed steps in one search throws and abandons that bound. A failed
        /// step is one whose ratio is NaN, overflows or does not change.
        /// </summary>
        private const int MaxNumFailures = 10;
        /// <summary>
        /// Tolerance on the change in the penalised objective between repeated optimizations in
        /// CalculateLikelihoodRatio.
        /// </summary>
        private const double OptimizationThreshold = 1e-03;

        /// <summary>
        /// Awaits the lower search, then the upper search. Each search gets its own
        /// ProfileLikelihoodFunction, so setting Value in one leaves the other alone. Any exception
        /// from either search gives three nulls. Only the upper search's precision is returned, but
        /// both are derived from the same custom precision and estimates, so the two are equal.
        /// </summary>
        public static async Task<(double? Lower, double? Upper, double? Precision)> 
            CalculateBoundsAsync(IMessageLogger lowerBoundLogger, IMessageLogger upperBoundLogger, 
                double quantile, double? customPrecision, double[] estimates, IEquation function,
                Func<double[], double> likelihoodFunction, WaitHandle continueHandle, CancellationToken cancellationToken)
        {
            try
            {
                // Calculate lower bound
                var lowerBound = await CalculateBoundAsync(lowerBoundLogger, false, quantile, customPrecision, null,
                    estimates, new ProfileLikelihoodFunction(estimates, function, likelihoodFunction), continueHandle, cancellationToken);
                // Marks the lower search as complete for its logger.
                lowerBoundLogger.ReportProgress(1);

                // Calculate upper bound
                var upperBound = await CalculateBoundAsync(upperBoundLogger, true, quantile, customPrecision, lowerBound.Lagrange,
                    estimates, new ProfileLikelihoodFunction(estimates, function, likelihoodFunction), continueHandle, cancellationToken);

                upperBoundLogger.ReportProgress(1);

                return (lowerBound.Value, upperBound.Value, upperBound.Precision);
            }
            catch
            {
                return (null, null, null);
            }
        }

        /// <summary>
        /// Runs one search on the thread pool. It returns the end value, the precision as a count
        /// of decimal digits, and the last multiplier for reuse. A fault is logged by the
        /// continuation and still reaches the awaiting caller through the returned task.
        /// </summary>
        private static Task<(double Value, double Precision, double Lagrange)> 
            CalculateBoundAsync(IMessageLogger logger, bool isUpperBound, double quantile, double? customPrecision, double? initialLagrangeMultiplier,
                double[] estimates, ProfileLikelihoodFunction likelihoodFunction, WaitHandle continueHandle, CancellationToken cancellationToken)
        {
            var task = Task.Run(delegate
            {
                var optimizer = new Optimizer()
                {
                    MaxIterations = 200,
                    StepSize = 1e-6,
                    Precision = 1e-6
                };

                // Calculate Target Step Size
                double targetStepSize = customPrecision ?? CalculateDefaultTargetStepSize(likelihoodFunction.MaximumLikelihoodEstimate);
                // Capping the target at 1.0 keeps precision non-negative. A target of 1e-5 gives 5
                // digits and 0.25 gives 0.
                if (targetStepSize > 1.0)
                {
                    targetStepSize = 1.0;
                }

                logger.LogMessage($"  mle      value    chi-squared target");
                logger.LogMessage($"  -------- -------- ----------- --------");

                // Initialize variables
                double precision = Floor(Log10(1.0 / targetStepSize));
                // Lower searches first move down from the estimate; upper searches first move up.
                bool stepUp = isUpperBound;
                int numFailures = 0;

                double value = likelihoodFunction.MaximumLikelihoodEstimate;
                const double mleStepSizeLimit = 0.4;
                const double mleStepSizeDefault = 0.1;

                // Example: an estimate of 5000 starts with step 2000, and an estimate of 50 or -50
                // starts with step 5. A zero estimate has no size to scale by and starts with step
                // 0.1, as one of 1 would.
                double stepSize = (value == 0 ? 1 : Abs(value)) * (Abs(value) > MLEStepSizeThreshold ? mleStepSizeLimit : mleStepSizeDefault);
                // A multiplier carried over from the lower search replaces the optimizer's initial
                // one.
                double lagrangeMultiplier = initialLagrangeMultiplier ?? optimizer.InitialLagrangeMultiplier;

                // Number of halvings that bring the start step down to the target, plus one. It is
                // used only as the progress denominator. For example, step 5 with target 0.01
                // gives ceil(8.97)+1 = 10.
                double reductions = Ceiling(Log(targetStepSize / stepSize, 0.5)) + 1.0;
                int curReductions = 0;

                // Ratio at the estimate itself, which is the first comparison for the
                // unchanged-ratio check.
                double likelihoodRatio = CalculateLikelihoodRatio(optimizer, value, ref lagrangeMultiplier, estimates, likelihoodFunction, continueHandle, cancellationToken);
                double lastLikelihoodRatio = likelihoodRatio;

                bool sign = true;

                // Bisection phase: each reversal halves the step, so the value brackets the
                // quantile crossing more and more tightly. A ratio exactly equal to the quantile
                // matches no branch, so the step and direction stay as they are.
                while (stepSize > targetStepSize)
                {
                    value += stepUp ? stepSize : -stepSize;

                    lastLikelihoodRatio = likelihoodRatio;
                    likelihoodRatio = CalculateLikelihoodRatio(optimizer, value, ref lagrangeMultiplier, estimates, likelihoodFunction, continueHandle, cancellationToken);
                    logger.LogMessage($"{(stepUp ? '↑' : '↓')} {likelihoodFunction.MaximumLikelihoodEstimate,8:G6} {value,8:G6} {likelihoodRatio,8:G6}    {quantile,8:G6}");
                    logger.ReportProgress(curReductions / reductions);

                    // Evaluate turns NaN into double.MaxValue, and that makes the ratio overflow
                    // to infinity. That, a NaN ratio, or a ratio identical to the previous one
                    // counts as a failed step.
                    if (double.IsNaN(likelihoodRatio) || likelihoodRatio >= double.MaxValue || likelihoodRatio == lastLikelihoodRatio)
                    {
                        // The throw faults the task, and CalculateBoundsAsync turns that fault
                        // into null bounds.
                        if (++numFailures > MaxNumFailures)
                        {
                            throw new ProfileLikelihoodEstimationFailedException();
                        }

                        // Back Up Value & Step Size
                        value += stepUp ? -stepSize : stepSize;
                        stepSize /= 2;

                        curReductions++;
                    }
                    // Lower Bound (Fail)
                    else if (likelihoodRatio > quantile && !isUpperBound)
                    {
                        // For the lower bound, a ratio above the quantile means the value lies
                        // past the bound, so the search turns upward. The step halves only when
                        // the direction actually changes.
                        if (stepUp == false)
                        {
                            stepSize /= 2;
                            curReductions++;
                        }
                        stepUp = true;
                    }
                    // Lower Bound (Pass)
                    else if (likelihoodRatio < quantile && !isUpperBound)
                    {
                        if (stepUp == true)
                        {
                            stepSize /= 2;
                            curReductions++;
                        }
                        stepUp = false;
                    }
                    // Upper Bound (Fail)
                    else if (likelihoodRatio > quantile && isUpperBound)
                    {
                        // For the upper bound, a ratio above the quantile means the value lies
                        // past the bound, so the search turns downward.
                        if (stepUp == true)
                        {
                            stepSize /= 2;
                            curReductions++;
                        }
                        stepUp = false;
                    }
                    // Upper Bound (Pass)
                    else if (likelihoodRatio < quantile && isUpperBound)
                    {
                        if (stepUp == false)
                        {
                            stepSize /= 2;
                            curReductions++;
                        }
                        stepUp = true;
                    }
                }

                if (numFailures <= MaxNumFailures)
                {
                    // Single pass at the final step size. It picks the direction and sign that
                    // head toward the quantile crossing.
                    do
                    {
                        if (likelihoodRatio > quantile && !isUpperBound)
                        {
                            stepUp = true;
                            sign = true;
                        }
                        else if (likelihoodRatio < quantile && !isUpperBound)
                        {
                            stepUp = false;
                            sign = false;
                        }
                        else if (likelihoodRatio > quantile && isUpperBound)
                        {
                            stepUp = false;
                            sign = true;
                        }
                        else
                        {
                            stepUp = true;
                            sign = false;
                        }

                        // Walks until the ratio crosses the quantile. From past the bound (sign
                        // true) it moves inward until the ratio is no longer above the quantile.
                        // From inside (sign false) it moves outward until the ratio is no longer
                        // below it. These steps are not failure-checked, and a NaN ratio ends the
                        // walk.
                        while (likelihoodRatio > quantile && sign || (likelihoodRatio < quantile && !sign))
                        {
                            value += stepUp ? stepSize : -stepSize;
                            likelihoodRatio = CalculateLikelihoodRatio(optimizer, value, ref lagrangeMultiplier, estimates, likelihoodFunction, continueHandle, cancellationToken);
                            logger.LogMessage($"{(stepUp ? '↥' : '↧')} {likelihoodFunction.MaximumLikelihoodEstimate,8:G6} {value,8:G6} {likelihoodRatio,8:G6}    {quantile,8:G6}");
                            logger.ReportProgress(curReductions / reductions);
                        }

                        // After walking inward, one step back returns to the last value whose
                        // ratio exceeded the quantile. Either way, the result lies at or beyond
                        // the crossing and within one step of it.
                        if (sign)
                        {
                            value -= stepUp ? stepSize : -stepSize;
                        }
                    }
                    while (false);
                }

                return (value, precision, lagrangeMultiplier);
            });
            // Logs only the first inner exception's message.
            task.ContinueWith((task) => logger.LogMessage(task.Exception.InnerExceptions[0].Message), TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        /// <summary>
        /// Returns twice the excess of the minimised penalised objective over likelihoodFunction at
        /// the estimates. The multiplier is passed by ref, so any growth carries over to later
        /// values and to the upper search.
        /// </summary>
        private static double CalculateLikelihoodRatio(Optimizer optimizer, double currentValue,
            ref double lagrangeMultiplier, double[] estimates, ProfileLikelihoodFunction likelihoodFunction, WaitHandle continueHandle, CancellationToken cancellationToken)
        {
            // Estimates fill the first slots and the multiplier fills the last, so each new value
            // starts from the estimates.
            var lagrangeParameters = new double[estimates.Length + 1];
            ResetParameters(estimates, lagrangeParameters, lagrangeMultiplier);

            likelihoodFunction.Value = currentValue;
            Optimize(optimizer, lagrangeParameters, ref lagrangeMultiplier, estimates, likelihoodFunction, continueHandle, cancellationToken);

            double lastLogLikelihood = 0;
            double logLikelihood = likelihoodFunction.Evaluate(lagrangeParameters);
            // Re-optimizes from the current parameters until the objective changes by no more than
            // OptimizationThreshold between rounds.
            do
            {
                lastLogLikelihood = logLikelihood;

                Optimize(optimizer, lagrangeParameters, ref lagrangeMultiplier, estimates, likelihoodFunction, continueHandle, cancellationToken);

                logLikelihood = likelihoodFunction.Evaluate(lagrangeParameters);
            }
            while (Abs(lastLogLikelihood - logLikelihood) > OptimizationThreshold);

            return -2 * (-logLikelihood - likelihoodFunction.MaximumLikelihoodEstimateLogLikelihood);
        }

        #region ProfileLikelihoodFunction Implementation

        /// <summary>
        /// Penalised objective: the caller's likelihood function plus the absolute multiplier slot
        /// times the distance of the equation from Value.
        /// </summary>
        private class ProfileLikelihoodFunction
        {
            private readonly IEquation equation;
            private readonly Func<double[], double> likelihoodFunction;

            private readonly int lagrangeIndex;

            public ProfileLikelihoodFunction([NotNull] double[] estimates, [NotNull] IEquation function,
                [NotNull] Func<double[], double> likelihoodFunction)
            {
                this.equation = function;
                this.likelihoodFunction = likelihoodFunction;

                this.lagrangeIndex = estimates.Length;

                // Value must be set before Evaluate is used. A NaN Value makes every sum NaN,
                // which Evaluate returns as double.MaxValue.
                this.Value = double.NaN;

                this.MaximumLikelihoodEstimate = equation.Evaluate(estimates);
                // Stored negated, so -2*(-x - this) in CalculateLikelihoodRatio works out to 2*(x
                // - likelihoodFunction(estimates)).
                this.MaximumLikelihoodEstimateLogLikelihood = -this.likelihoodFunction(estimates);
            }

            public double Value { get; set; }
            public double MaximumLikelihoodEstimate { get; }
            public double MaximumLikelihoodEstimateLogLikelihood { get; }

            public double Evaluate([NotNull] double[] parameterVector)
            {
                double negativeLogLikelihood = likelihoodFunction(parameterVector);
                // Both delegates receive the full array, including the trailing multiplier slot.
                // Minimising over that slot can shrink it toward zero and weaken the penalty, and
                // Optimize counters that.
                negativeLogLikelihood += Abs(parameterVector[lagrangeIndex]) * Abs(equation.Evaluate(parameterVector) - Value);
                return !double.IsNaN(negativeLogLikelihood) ? negativeLogLikelihood : double.MaxValue;
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Sets the target five decimal places below the estimate's order of magnitude. For
        /// example, 250 gives 10^(ceil(2.40)-5) = 0.01. Estimates smaller than 1 in size use 1e-5.
        /// </summary>
        private static double CalculateDefaultTargetStepSize(double mle)
        {
            return Abs(mle) < 1.0 ? 1e-5 : Pow(10, Ceiling(Log10(Abs(mle))) - 5);
        }

        #endregion

        /// <summary>
        /// Solves in place, then reads the multiplier slot Solve leaves in the array. While that
        /// slot is below 1, the carried multiplier is multiplied by 10 (2 becomes 20, then 200) and
        /// solving restarts from the estimates. Pausing or cancellation is checked after every
        /// solve.
        /// </summary>
        private static void Optimize(Optimizer optimizer, double[] lagrangeParameters, ref double lagrangeMultiplier,
            double[] estimates, ProfileLikelihoodFunction likelihoodFunction, WaitHandle continueHandle, CancellationToken cancellationToken)
        {
            optimizer.Solve(likelihoodFunction.Evaluate, lagrangeParameters);

            cancellationToken.SuspendOrCancelIfNeeded(continueHandle);

            while (lagrangeParameters[estimates.Length] < 1.0)
            {
                lagrangeMultiplier *= 10;

                ResetParameters(estimates, lagrangeParameters, lagrangeMultiplier);

                optimizer.Solve(likelihoodFunction.Evaluate, lagrangeParameters);

                cancellationToken.SuspendOrCancelIfNeeded(continueHandle);
            }
        }

        private static void ResetParameters(double[] estimates, double[] lagrangeParameters, double lagrangeMultiplier)
        {
            for (int i = 0; i < estimates.Length; i++)
            {
                lagrangeParameters[i] = estimates[i];
            }

            lagrangeParameters[estimates.Length] = lagrangeMultiplier;
        }
    }
}
