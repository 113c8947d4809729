using System;

namespace Renrebex.ColorSwitch.GameLogic
{
    /// <summary>
    /// The random source of gameplay (bucket blocks, refills, booster and power-bar targets), apart
    /// from the engine's, so it can be seeded on its own.
    /// </summary>
    public static class GamePlayRandom
    {
        private static Random Random = new Random();

        /// <summary>A seed of 0 takes one from the clock.</summary>
        public static void Init(int seed = 0) {
            Random = seed == 0 ? new Random() : new Random(seed);
        }

        /// <summary>From min (inclusive) to max (exclusive).</summary>
        public static int Range(int min, int max) {
            return Random.Next(min, max);
        }
    }
}
