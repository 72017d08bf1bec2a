using System;

namespace Shared.Utility
{
    /// <summary>
    /// This class serves no purpose other than being usable from outside the assembly (shared netstandard).
    /// Some info: https://stackoverflow.com/questions/3719992/how-to-shuffle-an-array/3720084#3720084
    /// </summary>
    public static class Randomizer
    {
        /// <summary>
        /// Fisher–Yates shuffle in place. Each index n swaps with a random k in 0..n, so every
        /// permutation is equally likely.
        /// </summary>
        public static void Randomize<T>(T[] items)
        {
            Random rng = new Random();
            int n = items.Length;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                T value = items[k];
                items[k] = items[n];
                items[n] = value;
            }
        }
    }
}
