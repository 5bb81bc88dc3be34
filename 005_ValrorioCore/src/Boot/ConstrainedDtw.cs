/*
 * Measures how far two current traces differ using dynamic time warping limited to a band around a
 * sloped diagonal. It also linearly resamples a slice of a trace to a fixed length so the slice
 * can be aligned with a reference curve. Align fills a cumulative cost matrix inside the band,
 * then backtracks greedily to get the path length, the mean cost per step and the share of
 * non-diagonal steps.
 */
using System;

namespace Valrorio.Core.Boot
{
	public static class ConstrainedDtw
	{
		public const double DefaultBandFraction = 0.10;

		public static DtwResult Align(double[] a, double[] b, double bandFraction)
		{
			if (a == null || b == null || a.Length == 0 || b.Length == 0)
			{
				throw new ArgumentException("An empty series cannot be aligned.");
			}
			int n = a.Length;
			int m = b.Length;
			if (bandFraction <= 0)
			{
				bandFraction = DefaultBandFraction;
			}
			// The band is widened to at least |n-m|+1: n=100, m=80 and fraction 0.1 give w=10,
			// which is raised to 21.
			int w = (int)Math.Ceiling(bandFraction * Math.Max(n, m));
			int minW = Math.Abs(n - m) + 1;
			if (w < minW)
			{
				w = minW;
			}

			double[,] cost = new double[n + 1, m + 1];
			for (int i = 0; i <= n; i++)
			{
				for (int j = 0; j <= m; j++)
				{
					cost[i, j] = double.PositiveInfinity;
				}
			}
			cost[0, 0] = 0;

			for (int i = 1; i <= n; i++)
			{
				// Each row's window is centred on the proportional column, so series of unequal
				// length follow a sloped diagonal.
				int center = (int)Math.Round(i * (double)m / n);
				int jMin = Math.Max(1, center - w);
				int jMax = Math.Min(m, center + w);
				for (int j = jMin; j <= jMax; j++)
				{
					double d = Math.Abs(a[i - 1] - b[j - 1]);
					double best = cost[i - 1, j - 1];
					if (cost[i - 1, j] < best)
					{
						best = cost[i - 1, j];
					}
					if (cost[i, j - 1] < best)
					{
						best = cost[i, j - 1];
					}
					cost[i, j] = d + best;
				}
			}

			DtwResult result = new DtwResult();
			// Worst-case values are returned when no in-band path reaches the end cell.
			if (double.IsPositiveInfinity(cost[n, m]))
			{
				result.MeanAbsoluteDistance = double.MaxValue;
				result.WarpAmount = 1.0;
				result.PathLength = 0;
				return result;
			}

			int pathLength = 0;
			long diagonalMoves = 0;
			int ii = n;
			int jj = m;
			while (ii > 0 && jj > 0)
			{
				pathLength++;
				double diag = cost[ii - 1, jj - 1];
				double up = cost[ii - 1, jj];
				double left = cost[ii, jj - 1];
				// Ties prefer the diagonal step, then the vertical one. The diagonalMoves counter
				// grows only on vertical and horizontal steps. Two identical length-3 series give
				// a path length of 3 and a WarpAmount of 0.
				if (diag <= up && diag <= left)
				{
					ii--; jj--;
				}
				else if (up <= left)
				{
					ii--;
					diagonalMoves++;
				}
				else
				{
					jj--;
					diagonalMoves++;
				}
			}
			diagonalMoves += ii + jj;
			pathLength += ii + jj;

			result.PathLength = pathLength;
			result.MeanAbsoluteDistance = pathLength > 0 ? cost[n, m] / pathLength : 0.0;
			result.WarpAmount = pathLength > 0 ? diagonalMoves / (double)pathLength : 0.0;
			return result;
		}

		public static double[] ResampleToLength(double[] source, int from, int to, int targetLength)
		{
			if (source == null || targetLength < 2)
			{
				return new double[0];
			}
			if (to > source.Length - 1)
			{
				to = source.Length - 1;
			}
			int sourceLength = to - from + 1;
			if (sourceLength < 2)
			{
				return new double[0];
			}
			double[] res = new double[targetLength];
			for (int k = 0; k < targetLength; k++)
			{
				// Maps k=0 to from and the last k to to. Five source samples resampled to nine
				// points land on positions 0, 0.5, 1 … 4.
				double pos = (double)k * (sourceLength - 1) / (targetLength - 1);
				int lo = (int)Math.Floor(pos);
				int hi = lo + 1;
				if (hi > sourceLength - 1)
				{
					res[k] = source[from + sourceLength - 1];
				}
				else
				{
					double frac = pos - lo;
					res[k] = source[from + lo] * (1.0 - frac) + source[from + hi] * frac;
				}
			}
			return res;
		}
	}
}
