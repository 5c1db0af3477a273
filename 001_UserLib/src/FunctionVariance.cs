/*
 * Estimates a function's variance at the parameter estimates by the delta method: it sums each
 * pair of partial derivatives times their covariance entry. Returns null when the function has no
 * derivative.
 */
namespace UserLib;

public static class FunctionVariance
{
    public static double? Calculate(IEquation function, double[,] covarianceMatrix, List<Parameter> parameters, double[] parameterEstimates)
    {
        if (function.DerivativeAvailable())
        {
            var functionVariance = 0.0;
            for (var index = 0; index < parameters.Count; index++)
            {
                var derivative = function.EvaluateDerivative(parameterEstimates, parameters[index].Name);
                functionVariance += derivative * derivative * covarianceMatrix[index, index];

                // Pairs above the diagonal are counted twice, so the matrix is read as symmetric
                // and indexed in parameters order. Example: derivatives 2 and 3, variances 0.1 and
                // 0.2, covariance 0.05 give 0.4 + 0.6 + 1.8 = 2.8.
                for (var jndex = index + 1; jndex < parameters.Count; jndex++)
                {
                    functionVariance += 2.0 * derivative *
                                        function.EvaluateDerivative(parameterEstimates, parameters[jndex].Name) *
                                        covarianceMatrix[
                                            index, jndex];
                }
            }

            return functionVariance;
        }

        return null;
    }
}
