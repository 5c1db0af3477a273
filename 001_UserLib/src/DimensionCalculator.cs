/*
 * Computes a model's dimension as the rank of a 0/1 design matrix, minus the number of
 * likelihoods. The matrix has one row per category across all likelihoods and one column per
 * distinct factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace UserLib
{
    public static class DimensionCalculator
    {
        public static int CalculateDimension(Model model)
        {
            List<string> categories = new List<string>();
            List<IEquation> equations = new List<IEquation>();
            foreach (Likelihood l in model.Likelihoods)
            {
                for (int i = 0; i < l.CategoryLabels.Count(); i++)
                {
                    categories.Add(l.CategoryLabels[i]);
                    equations.Add(l.CategoryProbabilities[i]);
                }
            }

            HashSet<string> factorsSet = new HashSet<string>();
            foreach (IEquation eqn in equations)
            {
                eqn.CollectFactors(factorsSet);
            }
            List<string> factors = new List<string>();
            foreach (string f in factorsSet)
            {
                factors.Add(f);
            }

            // Entry [i, j] is 1 when category i's probability contributes factor j. For example,
            // two likelihoods of three categories whose six probabilities each yield a different
            // single factor give a rank-6 matrix and a dimension of 6 - 2 = 4.
            double[,] designArray = new double[categories.Count(), factors.Count()];
            for (int i = 0; i < categories.Count(); i++)
            {
                IEquation eqn = equations[i];
                HashSet<string> factorSet = new HashSet<string>();
                eqn.CollectFactors(factorSet);
                for (int j = 0; j < factors.Count(); j++)
                {
                    designArray[i, j] = factorSet.Contains(factors[j]) ? 1 : 0;
                }
            }

            Matrix<double> design = CreateMatrix.DenseOfArray(designArray);
            return design.Rank() - model.Likelihoods.Count();
        }
    }
}
