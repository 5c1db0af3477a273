/*
 * Computes observed counts, expected counts and Anscombe residuals for every category of every
 * likelihood at the given estimates. The four lists are parallel and are filled in two passes. The
 * first pass covers all categories in likelihood order; the second adds one "unobserved" row per
 * likelihood that has an abundance parameter. Calculate only appends, so a second call on the same
 * instance adds rows after the first set.
 */
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra.Double;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UserLib
{
    public class ResidualsCalculator
    {
        public List<string> Categories { get; set; }
        public List<double> Observed { get; set; }
        public List<double> Expected { get; set; }
        public List<double> AnscombeResiduals { get; set; }

        public ResidualsCalculator()
        {
            Categories = new List<string>();
            Observed = new List<double>();
            Expected = new List<double>();
            AnscombeResiduals = new List<double>();
        }


        /// <summary>
        /// Cancellation is checked after each likelihood, so a cancelled call leaves the lists
        /// partly filled.
        /// </summary>
        public void Calculate(Model model, double[] parameterEstimates, CancellationToken cancellationToken)
        {
            

            foreach (Likelihood l in model.Likelihoods)
            {
                double totalCounts = 0;
                // Without an abundance parameter, the expected total is the sum of the observed
                // counts; with one, it is that parameter's estimate.
                if(l.AbundanceParameter == null)
                {
                    l.CategoryCounts.ForEach(x => totalCounts += x);
                }
                else
                {
                    totalCounts = l.AbundanceParameter.Evaluate(parameterEstimates);
                }

                for (int i = 0; i < l.CategoryLabels.Count(); i++)
                {
                    Categories.Add(l.CategoryLabels[i]);

                    double obs = l.CategoryCounts[i];
                    Observed.Add(obs);

                    double exp = totalCounts
                        * l.CategoryProbabilities[i].Evaluate(parameterEstimates);
                    Expected.Add(exp);

                    // Anscombe residual: obs 27 and exp 8 give 1.5*(9-4)/8^(1/6) = 7.5/1.414,
                    // about 5.30; equal values give 0.
                    double anscombeResiduals = 1.5 * (Math.Pow(obs, 2.0 / 3.0) - Math.Pow(exp, 2.0 / 3.0)) / Math.Pow(exp, 1.0 / 6.0);
                    AnscombeResiduals.Add(anscombeResiduals);
                }

                cancellationToken.ThrowIfCancellationRequested();
            }

            foreach (Likelihood l in model.Likelihoods)
            {
                if(l.AbundanceParameter != null)
                {
                    Categories.Add("\"" + l.Name + "\" unobserved");

                    double nuHat = l.AbundanceParameter.Evaluate(parameterEstimates);

                    double obs = nuHat;

                    

                    // Counts are truncated to int before subtraction. If they exceed nuHat, obs
                    // becomes negative and Math.Pow with exponent 2/3 returns NaN.
                    foreach (double count in l.CategoryCounts)
                    {
                        obs -= (int)count;
                    }

                    Observed.Add(obs);

                    double exp = nuHat * l.UnobservedProbability.Evaluate(parameterEstimates);
                    Expected.Add(exp);

                    double anscombeResiduals = 1.5 * (Math.Pow(obs, 2.0 / 3.0) - Math.Pow(exp, 2.0 / 3.0)) / Math.Pow(exp, 1.0 / 6.0);
                    AnscombeResiduals.Add(anscombeResiduals);

                    cancellationToken.ThrowIfCancellationRequested();
                }
                
            }
        }
    }
}
