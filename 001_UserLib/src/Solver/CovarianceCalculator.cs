/*
 * Estimates a covariance matrix as the inverse of a finite-difference Hessian of a supplied
 * function at fixed parameter estimates. Calculate builds the Hessian from function values,
 * LU-decomposes it with scaled partial pivoting and inverts it column by column, checking for
 * cancellation between stages. CovarianceMatrix is set only after the inversion has finished.
 */
using System;
using System.Linq;

namespace Solver;

public class CovarianceCalculator
{
    private readonly Func<double[], double> func;
    private readonly double[] parameterVector;
    public double[,] CovarianceMatrix { get; set; }

    public CovarianceCalculator(Func<double[], double> logLikelihoodFunction, double[] parameterEstimates)
    {
        func = logLikelihoodFunction;
        // Copies the estimates, so later changes to the caller's array cannot shift the point at
        // which the Hessian is taken.
        parameterVector = parameterEstimates.ToArray();
    }
    
    public void Calculate(System.Threading.CancellationToken cancellationToken)
    {
        double [,] hessian = CalculateHessian();
        cancellationToken.ThrowIfCancellationRequested();
        // The decomposition works in place on the Hessian array, which nothing reads afterwards.
        LUdcmp decomposition = new LUdcmp(hessian);
        cancellationToken.ThrowIfCancellationRequested();
        double[,] covarianceMatrix = new double[parameterVector.Length, parameterVector.Length];
        decomposition.inverse(covarianceMatrix);
        CovarianceMatrix = covarianceMatrix;
    }
    
    private double[,] CalculateHessian()
    {
        double stepSize = 10 * 1E-6;
        double[,] hessian = new double[parameterVector.Length, parameterVector.Length];
        double h;
        double value2_hplus, value2_hminus;
        double value1;
        double h2;
        double value2_hplus_kplus, value2_hplus_kminus, value2_hminus_kminus, value2_hminus_kplus;
        double[] par_new = parameterVector.ToArray();
        value1 = func.Invoke(parameterVector);
        for (int i = 0; i < parameterVector.Length; i++)
        {
            // Steps are relative to each parameter: 1e-5 times its value, so a parameter of 2.0 is
            // moved by 2e-5.
            h = stepSize * parameterVector[i];
            // Only the lower triangle is computed and then mirrored, since the Hessian is
            // symmetric. For n parameters this costs 1 + 2n + 2n(n − 1) function calls.
            for (int k = 0; k <= i; k++)
            {
                if (i == k)
                {
                    par_new[i] = parameterVector[i] + h;
                    value2_hplus = func.Invoke(par_new);
                    par_new[i] = parameterVector[i] - h;
                    value2_hminus = func.Invoke(par_new);
                    hessian[i, k] = (value2_hplus - 2 * value1 + value2_hminus)/(h*h);
                }
                else
                {
                    h2 = stepSize * parameterVector[k];
                    // The four corners (+h,+h2), (+h,−h2), (−h,−h2), (−h,+h2) are visited in that
                    // order, changing one coordinate at a time, and combined in the four-point
                    // formula for the mixed partial.
                    par_new[i] = parameterVector[i] + h; par_new[k] = parameterVector[k] + h2;
                    value2_hplus_kplus = func.Invoke(par_new);
                    par_new[k] = parameterVector[k] - h2;
                    value2_hplus_kminus = func.Invoke(par_new);
                    par_new[i] = parameterVector[i] - h;
                    value2_hminus_kminus = func.Invoke(par_new);
                    par_new[k] = parameterVector[k] + h2;
                    value2_hminus_kplus = func.Invoke(par_new);
                    hessian[i, k] = (value2_hplus_kplus - value2_hminus_kplus - value2_hplus_kminus + value2_hminus_kminus) / (4 * h * h2);
                    hessian[k, i] = hessian[i, k];
                }

                // Both coordinates are restored before the next pair, so each difference starts
                // from the original estimates.
                par_new[i] = parameterVector[i];
                par_new[k] = parameterVector[k];
            }
        }

        return hessian;
    }

    /// <summary>
    /// LU decomposition by Crout's method with implicit partial pivoting. Each row's pivot
    /// candidate is weighed by the reciprocal of that row's largest absolute entry, kept in vv.
    /// </summary>
    private class LUdcmp
    {
        private int n;
        private double[,] lu;
        private int[] indx;
        private double d;
        public LUdcmp(double[,] a)
        {
            n = a.GetLength(0); 
            // lu aliases the input array, so the caller's matrix is overwritten by the factors.
            lu = a;             
            indx = new int[n];  
            int imax = 0;
            int i;
            int j;
            int k;
            double big;
            double temp;
            double[] vv = new double[n];
            d = 1.0;
            for (i=0; i<n; i++)
            { 
                big=0.0;
                for (j=0; j<n; j++)
                    if ((temp=Math.Abs(lu[i, j])) > big) big=temp;
                // A row of all zeros makes the matrix singular, and it is rejected before any
                // elimination.
                if (big == 0.0) throw new ArgumentException("Singular matrix in LUdcmp");
                vv[i]=1.0/big;
            }
            for (j=0; j<n; j++)
            {
                big=0.0;
                for (i=j; i<n; i++)
                {
                    temp=vv[i]*Math.Abs(lu[i, j]);
                    if (temp > big)
                    {
                        big=temp;
                        imax=i;
                    }
                }
                if (j != imax) 			      
                { 
                    for (k=0; k<n; k++) 
                    {
                        temp=lu[imax, k];
                        lu[imax, k]=lu[j, k];
                        lu[j, k]=temp;
                    }
                    // d flips sign on each row swap, tracking the permutation's parity.
                    d = -(d);                   
                    vv[imax]=vv[j];             // Swap the scale factor.
                }
                indx[j]=imax;                   // Save row permutation.
                if (lu[j, j] == 0.0) lu[j, j]=1.0e-40; // A tiny value instead of a zero pivot does no harm here.

                for (i=j+1; i<n; i++) 	     
                {
                    ref var lum = ref lu[i, j];
                    // L's multipliers are stored below the diagonal and U on and above it; L's
                    // unit diagonal is implicit.
                    temp = lum = lum / (lu[j, j]); // Divide by the pivot element.
                    for (k=j+1; k<n; k++)      // Innermost loop in Crout's method.
                    {
                        ref var luik = ref lu[i, k];
                        luik = luik - temp * lu[j, k];
                    }
                }
            }
        }

        /// <summary>
        /// Inverts by solving A·X = I: ainv is filled with the identity and then solved in place.
        /// </summary>
        public void inverse(double[,] ainv)
        { 
            int i, j;  
            for (j=0; j<n; j++)
            {
                for (i=0; i<n; i++) ainv[i, j]=0.0;
                ainv[j, j]=1.0;
            }
            solve(ainv, ainv);
        }

        /// <summary>
        /// Each column is copied into xx before solving, which lets b and x be the same array, as
        /// inverse passes them.
        /// </summary>
        private void solve(double[,] b, double[,] x)
        {
            int i,j;
            int ncols = b.GetLength(1);
            if (b.GetLength(0) != n || x.GetLength(0) != n || b.GetLength(1) != x.GetLength(1))
                throw new ArgumentException("LUdcmp::solve bad sizes");
            double[] xx = new double[n];
            for (j=0; j<ncols; j++)   
            { 
                for (i=0; i<n; i++)
                    xx[i] = b[i, j];
                solve(xx, xx);
                for (i=0; i<n; i++)
                    x[i, j] = xx[i];
            }
        }

        private void solve(double[] b, double[] x)
        {
            int i,j;
            int ii = 0;
            int ip=0;
            if (b.Length != n || x.Length != n)
                throw new ArgumentException("LUdcmp::solve bad sizes");
            for (i=0; i<n; i++) x[i]=b[i];
            for (i=0; i<n; i++)
            {
                ip=indx[i];
                double sum=x[ip];
                x[ip]=x[i];
                // Forward substitution undoes the row permutation as it goes. ii records one past
                // the first nonzero entry, so leading zeros of b skip the inner sum.
                if (ii != 0)
                    for (j=ii-1; j<i; j++) sum -= lu[i, j]*x[j];
                else if (sum != 0.0)
                    ii=i+1;
                x[i]=sum;
            }
            for (i=n-1; i>=0; i--)
            {
                double sum=x[i];
                for (j=i+1; j<n; j++) sum -= lu[i, j]*x[j];
                x[i]=sum/lu[i, i];
            }
        }
    } 
}
