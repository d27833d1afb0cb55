using System;

namespace Octopus.Core.Tasks
{
    public static class MaxParallelism
    {
        public static int Unlimited = int.MaxValue;
        public static int DefaultForDeployment = 10;

        // Intensive: CPU-bound/crypto/JSON/zip/chunk hashing
        // Pool ≈ cores - 1 (leave headroom for DB/network)
        public static int DefaultForIntensiveTasks =
            Clamp(Environment.ProcessorCount - 1, floor: 1, ceiling: 16);

        // Mixed: CPU + SQL + some reflection before work
        // Pool ≈ cores * 2
        public static int DefaultForMixedTasks =
            Clamp(Environment.ProcessorCount * 2, floor: 2, ceiling: 32);

        /// <summary>
        /// Intensive and mixed values: 1 core gives 1 and 2 (floors). 12 cores give 11 and 24. 32
        /// cores give 16 and 32 (ceilings).
        /// </summary>
        private static int Clamp(int x, int floor, int ceiling) =>
            x < floor ? floor : x > ceiling ? ceiling : x;
    }
}
