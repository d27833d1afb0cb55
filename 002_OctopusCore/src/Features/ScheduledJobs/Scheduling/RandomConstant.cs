using System;
using Octopus.Core.Util;

namespace Octopus.Core.Features.ScheduledJobs.Scheduling
{
    /// <summary>
    /// Picks one random fraction when built and scales it into the bounds asked for, so the same
    /// instance gives the same number for the same bounds (the modules share one per root scope).
    /// </summary>
    public class RandomConstant : IRandomConstant
    {
        readonly double fraction = Random.Shared.NextDouble();

        public int Get(int minValue, int maxValue)
        {
            if (maxValue <= minValue)
                return minValue;
            return minValue + (int)(fraction * (maxValue - minValue));
        }
    }
}
