using System;
using System.Threading;

namespace MelraTo.Synchronizer
{
    /// <summary>
    /// Provides thread-friendly access to per-thread Random instances.
    /// </summary>
    public static class RandomProvider
    {
        /// <summary>
        /// Seeds start from the tick count so separate runs differ; each thread then takes the next
        /// value, so threads created together never share a seed.
        /// </summary>
        private static int seed = Environment.TickCount;

        private static readonly ThreadLocal<Random> randomWrapper =
            new ThreadLocal<Random>(() => new Random(Interlocked.Increment(ref seed)));

        /// <summary>
        /// Gets a random number generator.
        /// </summary>
        /// <returns>A random number generator.</returns>
        /// <remarks>
        /// This implementation exists to allow multiple threads to call Random.Next()
        /// simultaneously, without problems generating the same random numbers.
        /// See https://msdn.microsoft.com/en-us/library/system.random(v=vs.110).aspx
        /// </remarks>
        public static Random GetThreadRandom()
        {
            // Each thread gets its own instance, created on first access from that thread.
            return randomWrapper.Value;
        }
    }
}
