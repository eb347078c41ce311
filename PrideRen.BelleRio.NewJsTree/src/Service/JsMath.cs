/*
 * Numeric helpers for trees: random rounding, approximate comparison, and conversion of stored
 * values that may be raw TreeNodes.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Service
{
	public static class JsMath
	{
		public const double EpsilonD = 0.00001;

		#region Random

		/// <summary>
		/// Returns floor or ceiling of the value with equal probability
		/// </summary>
		public static double RandomRound(double source)
		{
			// Example: 2.3 becomes 2 or 3 with equal chance, while a whole number such as 4 stays
			// 4 either way.
			return JsRandom.RollChance(0.5) ? Math.Floor(source) : Math.Ceiling(source);
		}

		#endregion

		#region Math

		public static bool ApproximatelyEqual(double a, double b, double epsilon = EpsilonD)
		{
			// The bound is inclusive: a difference up to and including epsilon counts as equal.
			return Math.Abs(a - b) <= epsilon;
		}

        #endregion

        #region Utility

        public static double Double(object source)
        {
            if (source is TreeNode)
                return ((TreeNode)source).DoubleValue;

            // Other values go through Convert, so strings are parsed with the current culture and
            // unconvertible types throw.
            return Convert.ToDouble(source);
        }

        public static int Int(object source)
        {
            if (source is TreeNode)
                return ((TreeNode)source).IntValue;

            return Convert.ToInt32(source);
        }
        #endregion
    }
}
