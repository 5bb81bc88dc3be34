/*
 * Carries the Align output: mean step distance, non-diagonal share and path length.
 */
namespace Valrorio.Core.Boot
{
	public sealed class DtwResult
	{
		public double MeanAbsoluteDistance { get; set; }
		public double WarpAmount { get; set; }
		public int PathLength { get; set; }
	}
}
