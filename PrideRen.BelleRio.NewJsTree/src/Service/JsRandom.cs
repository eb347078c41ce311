/*
 * Wraps one static Random that every tree shares; it must be set through SetRandomizer before any
 * other member is used, which JsTreeNew checks through HasRandomizer.
 */
using System;

namespace PrideRen.BelleRio.NewJsTree.Service
{
    /// <summary>
    /// randomizer for all tasks
    /// </summary>
    public static class JsRandom
    {
        private static Random _randomizer;

        public static void SetRandomizer(Random randomizer) => _randomizer = randomizer;
        public static int Next(int maxValue) => _randomizer.Next(maxValue);
        public static int Next(int minValue, int maxValue) => _randomizer.Next(minValue, maxValue);
        /// <summary>
        /// Values fall in [0, 1), so a RollChance of 0 never succeeds and 1 always does.
        /// </summary>
        public static double NextDouble() => _randomizer.NextDouble();

        /// <param name="chance">from 0 to 1</param>
        public static bool RollChance(double chance) => _randomizer.NextDouble() < chance;

        public static bool HasRandomizer => _randomizer != null;
    }
}
