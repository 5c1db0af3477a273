/*
 * Wraps Fletcher: each Solve copies the settings into a new instance, minimizes the function with
 * the given parameters updated in place, and copies back the final value and iteration count.
 */
using System;

namespace Solver
{
    public class Optimizer
    {
        public int MaxIterations { get; set; }
        public double Precision { get; set; }
        public double StepSize { get; set; }
        public double Value { get; set; }
        public int NumIterations { get; set; }
        public double InitialLagrangeMultiplier { get; }
        public Optimizer()
        {
            InitialLagrangeMultiplier = Fletcher.InitialLagrangeMultiplier;
        }

        public void Solve(Func<double[], double> function, double[] parameters)
        {
            Fletcher fletcher = new Fletcher();
            fletcher.MaxIterations = MaxIterations;
            fletcher.Precision = Precision;
            fletcher.StepSize = StepSize;
            // Throws when the iteration limit is reached, leaving Value and NumIterations
            // unchanged.
            fletcher.Optimize(function, parameters);
            Value = fletcher.FunctionValue;
            NumIterations = fletcher.NumIterations;
        }
    }
}
