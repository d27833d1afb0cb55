/*
 * Records the clock's UTC time when constructed and reports how much time has passed since then,
 * read from the same clock.
 */
using System;
using Octopus.Time;

namespace Octopus.Core.Startup
{
    public class StartInformation : IStartInformation
    {
        private readonly IClock clock;
        private readonly DateTimeOffset calvaDorStartTimeUtc;

        public StartInformation(IClock clock)
        {
            this.clock = clock;
            calvaDorStartTimeUtc = clock.GetUtcTime();
        }

        public TimeSpan TimeSinceCalvaDorStarted => clock.GetUtcTime() - calvaDorStartTimeUtc;
    }
}
