using System;
using System.Globalization;
using System.IO;
using NodaTime;

namespace Octopus.Core.Infrastructure.ServiceBus
{
    /// <summary>
    /// Builds databus keys of the form "expiry-hour/guid", so files can be grouped by when they
    /// expire.
    /// </summary>
    public class DataBusKeyGenerator
    {
        readonly IClock clock;

        public DataBusKeyGenerator(IClock clock) =>  this.clock = clock;

        /// <summary>
        /// Generates a key to be used as the relative path to a databus file
        /// </summary>
        /// <param name="timeToBeReceived">How long a file should live for</param>
        /// <param name="MaxMessageTimeToLive">The absolute maximum time to live. This is used to prevent files being stored that expire after the sun has exploded</param>
        /// <returns>A key used to locate the databus file on disk</returns>
        public string GenerateKey(Duration timeToBeReceived, Duration MaxMessageTimeToLive)
        {
            // Uses the shorter of the two, so the max acts as a cap. For example, 30 days against
            // a 14-day max gives 14 days.
            var ttl = timeToBeReceived < MaxMessageTimeToLive ? timeToBeReceived : MaxMessageTimeToLive;
            var now = clock.GetCurrentInstant();
            // This may seem odd but this is to deal with the edge case that we could get an Instant MaxValue which is outsize the Max limits, therefore we use the minimum duration
            var remainingAllowedTimeToLive = Instant.MaxValue - now;
            // Capping by the time left before Instant.MaxValue stops now.Plus from overflowing.
            var durationToBeAdded = ttl < remainingAllowedTimeToLive ? ttl : remainingAllowedTimeToLive;

            // The format has no minutes, so 06:59 and 06:00 both fall in folder "2018-05-04T06Z".
            // Because it uses the invariant culture, the folder name is the same on every machine.
            var roundedDownToHour = now.Plus(durationToBeAdded).ToString("yyyy-MM-ddTHH'Z'", CultureInfo.InvariantCulture);
            // A new Guid in each key keeps names unique even inside the same hour folder.
            var fileName = Guid.NewGuid().ToString();
            return Path.Combine(roundedDownToHour, fileName);
        }
    }
}
