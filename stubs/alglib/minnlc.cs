// Replacement for ALGLIB's minnlc (ALGLIB's C# edition is served by no registry here), written from RoundedCorner's calls:
// nonlinearly constrained minimisation by the augmented Lagrangian method, each inner problem solved by L-BFGS
// with a backtracking line search. It does no smoothness monitoring: nonc0suspected and nonc1suspected stay false.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public partial class alglib
{
    public delegate void ndimensional_jac(double[] arg, double[] fi, double[,] jac, object obj);

    public delegate void ndimensional_rep(double[] arg, double func, object obj);

    public static class ap
    {
        /// <summary>
        /// "{a0,a1,...}" with dps decimals
        /// </summary>
        public static string format(double[] a, int dps)
        {
            return "{" + string.Join(",", a.Select(v => v.ToString("F" + dps, CultureInfo.InvariantCulture))) + "}";
        }
    }

    public class minnlcstate
    {
        internal double[] x;
        internal double epsx;
        internal int maxits;
        internal double rho;
        internal int outerits;
        internal int nlec;
        internal int nlic;
        internal double teststep;
        internal optguardreport ogrep = new optguardreport();
    }

    public class minnlcreport
    {
    }

    public class optguardreport
    {
        public bool badgradsuspected;
        public int badgradfidx;
        public int badgradvidx;
        public double[] badgradxbase = new double[0];
        public double[,] badgraduser = new double[0, 0];
        public double[,] badgradnum = new double[0, 0];
        public bool nonc0suspected;
        public bool nonc1suspected;
    }

    // the inner minimisation's own bound on its count of iterations, where maxits sets none
    private const int innerIterations = 1000;
    private const int lbfgsMemory = 8;

    public static void minnlccreate(int n, double[] x, out minnlcstate state)
    {
        // There is no check on n or x here: ALGLIB throws when n is below 1 or x holds fewer than
        // n values, while this stub takes whatever part of x there is.
        state = new minnlcstate { x = x.Take(n).ToArray() };
    }

    public static void minnlcsetcond(minnlcstate state, double epsx, int maxits)
    {
        state.epsx = epsx;
        state.maxits = maxits;
    }

    public static void minnlcsetnlc(minnlcstate state, int nlec, int nlic)
    {
        state.nlec = nlec;
        state.nlic = nlic;
    }

    public static void minnlcsetalgoaul(minnlcstate state, double rho, int itscnt)
    {
        state.rho = rho;
        state.outerits = itscnt;
    }

    public static void minnlcoptguardsmoothness(minnlcstate state)
    {
    }

    public static void minnlcoptguardgradient(minnlcstate state, double teststep)
    {
        state.teststep = teststep;
    }

    public static void minnlcoptguardresults(minnlcstate state, ref optguardreport rep)
    {
        rep = state.ogrep;
    }

    public static void minnlcresults(minnlcstate state, out double[] x, out minnlcreport rep)
    {
        x = (double[])state.x.Clone();
        // The report carries nothing here, where ALGLIB's minnlcreport holds counts of iterations
        // and a termination type.
        rep = new minnlcreport();
    }

    public static void minnlcoptimize(minnlcstate state, ndimensional_jac jac, ndimensional_rep rep, object obj)
    {
        int n = state.x.Length;
        int m = 1 + state.nlec + state.nlic;
        double[] fi = new double[m];
        double[,] j = new double[m, n];
        Action<double[]> evaluate = x =>
        {
            Array.Clear(j, 0, j.Length);
            jac(x, fi, j, obj);
        };

        if (state.teststep > 0)
            checkGradient(state, evaluate, fi, j);

        double[] lambda = new double[state.nlec];
        double[] mu = new double[state.nlic];
        Func<double[], double[], double> lagrangian = (x, g) =>
        {
            evaluate(x);
            double value = fi[0];
            for (int k = 0; k < n; k++)
                g[k] = j[0, k];
            for (int i = 1; i < m; i++)
            {
                double c;
                if (i <= state.nlec)
                {
                    c = lambda[i - 1] + state.rho * fi[i];
                    value += lambda[i - 1] * fi[i] + 0.5 * state.rho * fi[i] * fi[i];
                }
                else
                {
                    double muj = mu[i - 1 - state.nlec];
                    c = Math.Max(0, muj + state.rho * fi[i]);
                    value += (c * c - muj * muj) / (2 * state.rho);
                }
                for (int k = 0; k < n; k++)
                    g[k] += c * j[i, k];
            }
            return value;
        };

        for (int outer = 0; outer < state.outerits; outer++)
        {
            minimiseLbfgs(state, lagrangian);
            evaluate(state.x);
            for (int i = 0; i < state.nlec; i++)
                lambda[i] += state.rho * fi[1 + i];
            for (int i = 0; i < state.nlic; i++)
                mu[i] = Math.Max(0, mu[i] + state.rho * fi[1 + state.nlec + i]);
        }
    }

    /// <summary>
    /// compares the Jacobian at the start point with central differences and keeps the worst entry
    /// </summary>
    private static void checkGradient(minnlcstate state, Action<double[]> evaluate, double[] fi, double[,] j)
    {
        int n = state.x.Length, m = fi.Length;
        optguardreport ogrep = new optguardreport { badgradxbase = (double[])state.x.Clone(), badgraduser = new double[m, n], badgradnum = new double[m, n] };
        evaluate(state.x);
        Array.Copy(j, ogrep.badgraduser, j.Length);
        double worst = 0;
        for (int v = 0; v < n; v++)
        {
            double[] x = (double[])state.x.Clone();
            x[v] += state.teststep;
            evaluate(x);
            double[] fplus = (double[])fi.Clone();
            x[v] -= 2 * state.teststep;
            evaluate(x);
            for (int f = 0; f < m; f++)
            {
                ogrep.badgradnum[f, v] = (fplus[f] - fi[f]) / (2 * state.teststep);
                double error = Math.Abs(ogrep.badgraduser[f, v] - ogrep.badgradnum[f, v]) / (1 + Math.Abs(ogrep.badgradnum[f, v]));
                if (error > worst)
                {
                    worst = error;
                    ogrep.badgradfidx = f;
                    ogrep.badgradvidx = v;
                }
            }
        }
        ogrep.badgradsuspected = worst > 1e-3;
        state.ogrep = ogrep;
    }

    /// <summary>
    /// L-BFGS from state.x, until a step is shorter than epsx, no step lowers the function, or the count of iterations is spent
    /// </summary>
    private static void minimiseLbfgs(minnlcstate state, Func<double[], double[], double> function)
    {
        int n = state.x.Length;
        double[] x = state.x;
        double[] g = new double[n];
        double value = function(x, g);
        List<double[]> steps = new List<double[]>(), changes = new List<double[]>();
        int iterations = state.maxits > 0 ? state.maxits : innerIterations;
        for (int it = 0; it < iterations; it++)
        {
            double[] d = lbfgsDirection(g, steps, changes);
            double slope = dot(g, d);
            if (slope >= 0)
            {
                d = g.Select(v => -v).ToArray();
                slope = -dot(g, g);
                steps.Clear();
                changes.Clear();
            }
            if (slope == 0)
                break;

            double[] xNew = new double[n], gNew = new double[n];
            double valueNew = 0;
            bool lowered = false;
            for (double t = 1; t > 1e-20 && !lowered; t *= 0.5)
            {
                for (int k = 0; k < n; k++)
                    xNew[k] = x[k] + t * d[k];
                valueNew = function(xNew, gNew);
                lowered = valueNew <= value + 1e-4 * t * slope;
            }
            if (!lowered)
                break;

            double[] s = new double[n], y = new double[n];
            for (int k = 0; k < n; k++)
            {
                s[k] = xNew[k] - x[k];
                y[k] = gNew[k] - g[k];
            }
            if (dot(s, y) > 0)
            {
                steps.Add(s);
                changes.Add(y);
                if (steps.Count > lbfgsMemory)
                {
                    steps.RemoveAt(0);
                    changes.RemoveAt(0);
                }
            }
            x = xNew;
            g = gNew;
            value = valueNew;
            if (Math.Sqrt(dot(s, s)) < state.epsx)
                break;
        }
        state.x = x;
    }

    /// <summary>
    /// the two-loop recursion: minus the inverse Hessian estimate times the gradient
    /// </summary>
    private static double[] lbfgsDirection(double[] g, List<double[]> steps, List<double[]> changes)
    {
        int count = steps.Count;
        double[] q = (double[])g.Clone();
        double[] alpha = new double[count];
        for (int i = count - 1; i >= 0; i--)
        {
            alpha[i] = dot(steps[i], q) / dot(changes[i], steps[i]);
            for (int k = 0; k < q.Length; k++)
                q[k] -= alpha[i] * changes[i][k];
        }
        double gamma = count > 0 ? dot(steps[count - 1], changes[count - 1]) / dot(changes[count - 1], changes[count - 1]) : 1;
        for (int k = 0; k < q.Length; k++)
            q[k] *= gamma;
        for (int i = 0; i < count; i++)
        {
            double beta = dot(changes[i], q) / dot(changes[i], steps[i]);
            for (int k = 0; k < q.Length; k++)
                q[k] += (alpha[i] - beta) * steps[i][k];
        }
        return q.Select(v => -v).ToArray();
    }

    private static double dot(double[] a, double[] b)
    {
        double sum = 0;
        for (int k = 0; k < a.Length; k++)
            sum += a[k] * b[k];
        return sum;
    }
}
