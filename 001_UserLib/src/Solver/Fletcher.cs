/*
 * Minimizes a function by a quasi-Newton method with numerical gradients, moving the caller's
 * parameter array in place to the best point found. A Hessian approximation L·D·Lᵀ is packed into
 * a lower-triangular array, starting at the identity. Each iteration solves it for a search
 * direction, runs a line search that expands or shrinks the step, recomputes the gradient and
 * updates the factors by two rank-one corrections. A first phase uses forward-difference
 * gradients, and a second, started when the first stops, uses central differences.
 */
using System;

namespace Solver;

public class Fletcher
{
    public double StepSize { get; set; }
    public double Precision { get; set; }
    public int MaxIterations { get; set; }
    public double FunctionValue { get; set; }
    public int NumIterations { get; set; }
    public const double InitialLagrangeMultiplier = 5000;
    private double funcVal;
    
    public void Optimize(Func<double[], double> likelihoodFunc, double[] parameterVector)
    {
        int numParams = parameterVector.Length;
        double[] magnitudeVector = new double[numParams];
        for (int i = 0; i < magnitudeVector.Length; i++)
        {
            double absVal = Math.Abs(parameterVector[i]);
            // Scale per parameter for difference steps and step-size tests: 0.5 when |p| < 1, else
            // the power of ten at or below |p|, so 250 gives 100 and 0.3 gives 0.5.
            magnitudeVector[i] = absVal < 1 ? .5 : Math.Pow(10, Math.Floor(Math.Log10(absVal)));
        }

        double[] gradientMatrix = new double[numParams];
        // Packed lower triangle of n(n+1)/2 entries stored column by column. Diagonal entries hold
        // D and the others L's multipliers; for n = 3 the diagonal sits at indices 0, 3 and 5.
        double[] hessianMatrix = new double[(numParams * (numParams + 1)) / 2];
        // wsp holds four n-long blocks: trial point or scratch, search direction, Sub1's solve
        // result, and the saved previous gradient.
        double[] wsp = new double[numParams * 4]; //temporary matrix
        funcVal = likelihoodFunc.Invoke(parameterVector);
        Status status = Fletch(likelihoodFunc, parameterVector, gradientMatrix, hessianMatrix, wsp, magnitudeVector);
        if (status == Status.MaxIterations) throw new ArgumentException("Maximum number of iterations exceeded in fletch");
        FunctionValue = funcVal;
    }

    public enum Status { Success, MaxIterations }
    
    private Status Fletch(Func<double[], double> likelihoodFunc, double[] parameterVector, double[] grad, double[] hess, double[] wsp, double[] magnitudeVector)
    {
        int numParams = parameterVector.Length;
        double step = StepSize;
        double x;
        double f1, f2, d1, d2, lambda = double.NaN, aa, cc, df, dgrad, fLast, dgg, gam;
        int i, j, l, lp, ij, numEval, dscala;
        bool stop;
        double eta = 1;
        l = (numParams * (numParams + 1)) / 2;
        lp = l;
        for (i = 0; i < numParams; i++)
        {
            // Fills the packed array from the end to form the identity; for n = 2 the result is
            // [1, 0, 1].
            for (j = 0; j <= i; j++) hess[--lp] = 0;
            hess[lp] = 1;
        }
        f1 = funcVal;
        NumIterations = 0;
        funcVal = likelihoodFunc.Invoke(parameterVector);
        numEval = 1;
        // funcVal was just computed at the same point, so df is normally zero here and is reset to
        // 1, giving a first trial step of min(1, −2/d2).
        df = funcVal - f1;
        if (df <= 0) df = 1;
        // Phase 1 uses forward differences at n extra calls per gradient. Phase 2, entered when
        // phase 1 breaks out, uses central differences at 2n calls.
        for (int m = 1; m <= 2; m++)
        {
            for (i = 0; i < numParams; i++) wsp[i] = parameterVector[i];
            if (m == 1) //forward-difference gradient
            {
                for (i = 0; i < numParams; i++)
                {
                    x = step * magnitudeVector[i];
                    wsp[i] = wsp[i] + x;
                    f1 = likelihoodFunc.Invoke(wsp);
                    grad[i] = (f1 - funcVal)/x;
                    wsp[i] = wsp[i] - x;
                }
                numEval = numEval + numParams;
            } 
            else if (m == 2) //central difference gradient usage
            {
                for (i = 0; i < numParams; i++)
                {
                    x = step * magnitudeVector[i];
                    wsp[i] = wsp[i] + x;
                    f1 = likelihoodFunc.Invoke(wsp);
                    wsp[i] = wsp[i] - x - x;
                    f2 = likelihoodFunc.Invoke(wsp);
                    grad[i] = (f1 - f2) / (2 * x);
                    wsp[i] = wsp[i] + x;
                }
                numEval = numEval + 2 * numParams;
            }
            if (NumIterations >= MaxIterations) return Status.MaxIterations;
            while (NumIterations < MaxIterations)            //main
            {
                NumIterations++;
                
                // Solves L·D·Lᵀ·dir = −grad: forward substitution through L into wsp[0..n), then
                // division by D and back substitution into wsp[n..2n).
                wsp[0] = -grad[0];
                for (i = 1; i < numParams; i++)
                {
                    ij = i;
                    x = -grad[i];
                    for (j = 0; j <= i - 1; j++)
                    {
                        x -= hess[ij] * wsp[j];
                        ij += numParams - j - 1;
                    }
                    wsp[i] = x;
                }      
                wsp[numParams + numParams - 1] = wsp[numParams - 1] / hess[l - 1];
                ij = l - 1;
                for (i = 0; i < numParams - 1; i++)
                {
                    ij = ij - 1;
                    x = 0;
                    for (j = 0; j <= i; j++)
                    {
                        x += hess[ij--] * wsp[numParams + numParams + 1 - j - 2];
                    }
                    wsp[numParams + numParams - i - 2] = wsp[numParams - i - 2] / hess[ij] - x;
                }      

                // dgg becomes the largest |dir_i| / magnitude_i, and d2 the slope grad·dir along
                // the direction.
                dgg = d2 = 0;
                for (i = 0; i < numParams; i++)
                {
                    if (dgg * magnitudeVector[i] < Math.Abs(wsp[numParams + i]))
                        dgg = Math.Abs(wsp[numParams + i])/magnitudeVector[i];
                    d2 += grad[i] * wsp[numParams + i];
                }
                // A non-negative or NaN slope means dir is not a descent direction, and the phase
                // ends.
                if (!(d2 < 0))
                {
                    break;
                }   
                // aa is the smallest step worth taking, the one at which the largest scaled change
                // equals Precision. The first trial step is −2·df/d2, capped at 1.
                aa = Precision / dgg;
                cc = -2 * df / d2;
                if (cc > 1) cc = 1;
                f1 = funcVal;
                fLast = 0;
                dscala = 0;
                stop = false;
                while (!stop)
                {
                    if (NumIterations > MaxIterations) return Status.MaxIterations;
                    for (i = 0; i < numParams; i++) wsp[i] = parameterVector[i] + cc * wsp[numParams + i];
                    f2 = likelihoodFunc.Invoke(wsp);
                    numEval++;
                    // An improving point is accepted. The step is then reapplied from the new
                    // point and doubled while values fall, until a value fails to improve or the
                    // three-value test below sees the gains shrinking.
                    if (f2 < funcVal)
                    {
                        d1 = funcVal;
                        fLast = fLast + cc;
                        for (i = 0; i < numParams; i++) parameterVector[i] = wsp[i];
                        funcVal = f2;
                        while (dscala == 0)
                        {
                            if (NumIterations > MaxIterations || numEval > 100000)
                                return Status.MaxIterations;   
                            for (i = 0; i < numParams; i++) wsp[i] = parameterVector[i] + cc * wsp[numParams + i];
                            f2 = likelihoodFunc.Invoke(wsp);
                            numEval++;
                            if (f2 >= funcVal) dscala = 2;
                            else
                            {
                                if (f2 + d1 > funcVal + funcVal && 7 * f2 + 5 * d1 > 12 * funcVal)
                                {
                                    dscala = 2;
                                }
                                fLast = fLast + cc;
                                cc *= 2;
                                for (i = 0; i < numParams; i++) parameterVector[i] = wsp[i];
                                funcVal = f2;
                            }
                        }
                        break;
                    }
                    else if (cc < aa)
                    {
                        stop = true;
                    }
                    else
                    {
                        if (NumIterations > MaxIterations || numEval > 1000000)
                            return Status.MaxIterations;
                        // The step is halved and tried. If that fails, the parabola through values
                        // at 0, cc and 2cc has its minimum at cc·(1 + 0.5·(f0 − f2)/(f0 + f2 −
                        // 2·d1)), used when f0 + f2 > 2·d1, with the factor never below 0.1.
                        cc /= 2;                             

                        for (i = 0; i < numParams; i++) wsp[i] = parameterVector[i] + cc * wsp[numParams + i];
                        d1 = likelihoodFunc.Invoke(wsp);
                        numEval++;
                        dscala = 1;                         
                        if (d1 < funcVal)
                        {
                            fLast = fLast + cc;
                            funcVal = d1;
                            for (i = 0; i < numParams; i++) parameterVector[i] = wsp[i];
                            break;
                        }
                        x = 0.1;
                        if (f2 + funcVal > d1 + d1) x = 1 + 0.5 * (funcVal - f2) / (funcVal + f2 - d1 - d1);
                        if (x < 0.1) x = 0.1;
                        cc *= x;
                    }
                }
  
                // The phase ends when the search failed outright, or when it accepted a halved
                // step but the total step fLast is below aa.
                if (stop || (dscala == 1 && fLast < aa)) break;
                
                // cc now holds the total step taken along dir, and the old gradient is saved in
                // wsp[3n..4n) before the new one is computed.
                cc = fLast;
                for (i = 0; i < numParams; i++) 
                {
                    wsp[i] = parameterVector[i];
                    wsp[3 * numParams + i] = grad[i];
                }
                if (m == 1) //gradient with forward-difference-calculation
                {
                    for (i = 0; i < numParams; i++)
                    {
                        x = step * magnitudeVector[i];
                        wsp[i] = wsp[i] + x;
                        f2 = likelihoodFunc.Invoke(wsp);
                        grad[i] = (f2 - funcVal) / x;
                        wsp[i] = wsp[i] - x;
                    }
                    numEval = numEval + numParams;
                } 
                else if (m == 2) //gradient with central-differences-calculation
                {
                    for (i = 0; i < numParams; i++)
                    {
                        x = step * magnitudeVector[i];
                        wsp[i] = wsp[i] + x;
                        f2 = likelihoodFunc.Invoke(wsp);
                        wsp[i] = wsp[i] - x - x;
                        d1 = likelihoodFunc.Invoke(wsp);
                        grad[i] = (f2 - d1) / (2 * x);
                        wsp[i] = wsp[i] + x;
                    }
                    numEval = numEval + 2 * numParams;
                }

                if (NumIterations >= MaxIterations) return Status.MaxIterations;     

                gam = 0;
                for (i = 0; i < numParams; i++)
                {
                    // Restores the old gradient into wsp[0..n). gam is the new gradient's slope
                    // along dir, so dgrad = (g_new − g_old)·dir measures curvature along the step.
                    wsp[i] = wsp[3 * numParams + i];
                    gam += grad[i] * wsp[numParams + i];
                }                                      
                df = f1 - funcVal;
                dgrad = gam - d2;

                // The factors are updated only with positive curvature along the step.
                if (dgrad > 0) // update cholesky decomposition
                {
                    // In this branch the corrections are y·yᵀ/(cc·dgrad), with y = g_new − g_old,
                    // and g_old·g_oldᵀ/d2. These are the BFGS terms for the step s = cc·dir, since
                    // B·s = −cc·g_old.
                    if (dgrad + cc * d2 <= 0)
                    {
                        for (i = 0; i < numParams; i++)
                        {
                            wsp[numParams + i] = grad[i] - wsp[i];
                        }
                        x = 1 / (cc * dgrad);
                    }
                    else
                    {
                        // Here the first vector is (dgrad·λ − 1)·g_old + g_new with weight
                        // 1/(λ·dgrad²), and the second correction uses g_old with weight −λ.
                        lambda = cc / (dgrad - cc * d2);
                        dgg = dgrad * lambda - 1;
                        for (i = 0; i < numParams; i++)
                        {
                            wsp[numParams + i] = dgg * (wsp[i]) + grad[i];
                        } 
                        x = 1 / (lambda * dgrad * dgrad);
                    }
                    Sub1(hess, wsp, x, eta, numParams);
                    for (i = 0; i < numParams; i++) wsp[numParams + i] = wsp[i];
                    x = dgrad + cc * d2 <= 0 ? 1 / d2 : -lambda;
                    Sub1(hess, wsp, x, eta, numParams);
                }
            }
        }
        return Status.Success;
    }
    
    /// <summary>
    /// Rank-one update of the packed factors by sig·z·zᵀ, with z in wsp[n..2n). It first solves L·w
    /// = z into wsp[2n..3n), then walks the columns updating each diagonal entry and multiplier
    /// while carrying the remaining weight in sig.
    /// </summary>
    private void Sub1(double [] hess, double [] wsp, double sig, double dmin, int numParams)
    {
        wsp[numParams + numParams] = wsp[numParams];
        for (int i = 1; i < numParams; i++)
        {
            int ix = i;
            double cc = wsp[numParams + i];
            for (int k = 0; k <= i - 1; k++)
            {
                cc -= hess[ix] * wsp[numParams + numParams + k];
                ix += numParams - k - 1;
            }
            wsp[numParams + numParams + i] = cc;
        }
        int ix1 = 0;
        for (int i = 0; i < numParams; i++)
        {
            double cc = wsp[numParams + numParams + i];
            double d = hess[ix1] + sig * cc * cc;
            // A diagonal entry that would become zero or negative is replaced by dmin so D stays
            // positive, and dmin is lowered to any smaller positive entry.
            if (d <= 0) d = dmin;
            if (d < dmin) dmin = d;
            {
                hess[ix1] = d;
            }
            wsp[3 * numParams + i] = cc * sig / d;
            sig -= d * wsp[3 * numParams + i] * wsp[3 * numParams + i];
            ix1 += numParams - i;
        }

        ix1 = 0;
        for (int i = 0; i < numParams - 1; i++)
        {
            ix1 += 1;
            for (int j = i + 1; j < numParams; j++)
            {
                wsp[numParams + j] -= hess[ix1] * wsp[numParams + numParams + i];
                hess[ix1++] += wsp[3 * numParams + i] * wsp[numParams + j];
            }
        }
    }
}
