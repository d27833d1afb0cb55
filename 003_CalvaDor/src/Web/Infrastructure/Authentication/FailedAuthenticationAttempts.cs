using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Octopus.CoreUtilities.Extensions;
using Octopus.Time;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class FailedAuthenticationAttempt
    {
        public string Identifier { get; set; }
        public DateTimeOffset DateTimeAttempted { get; set; }
    }

    /// <summary>
    /// The map of IP address to failed attempts is a plain Dictionary with no locking, so callers
    /// must serialise access.
    /// </summary>
    internal class FailedAuthenticationAttempts
    {
        private readonly IClock clock;

        readonly Dictionary<string, List<FailedAuthenticationAttempt>> ipToAttemptMapping = new();

        public FailedAuthenticationAttempts(IClock clock)
        {
            this.clock = clock;
        }

        public bool TryGetAuthenticationAttemptsFromIpAddress(string ipAddress, [NotNullWhen(true)] out List<FailedAuthenticationAttempt> attempts) => 
            ipToAttemptMapping.TryGetValue(ipAddress, out attempts);
        
        public void StopTrackingIpAddress(string ipAddress) => ipToAttemptMapping.Remove(ipAddress);
        
        /// <summary>
        /// Tracks that a failed API authentication attempt has occurred
        /// for the given IP address perhaps as a brute-force attack.
        /// </summary>
        /// <param name="ipAddress">The IP address to associate the attempt with</param>
        /// <param name="identifier">The identifier of the API credentials attempted that were invalid</param>
        public void Track(string ipAddress, string identifier)
        {
            if (!ipToAttemptMapping.TryGetValue(ipAddress, out var attempts))
            {
                attempts = new List<FailedAuthenticationAttempt>();
                ipToAttemptMapping[ipAddress] = attempts;
            }

            var time = clock.GetUtcTime();

            attempts.Add(new FailedAuthenticationAttempt
            {
                DateTimeAttempted = time,
                Identifier = identifier
            });
        }

        /// <summary>
        /// Attempts older than the cutoff are pruned in place. The IPs left with no attempts are
        /// only returned, not removed, so the caller must pass each one to StopTrackingIpAddress.
        /// Removing them here would change the dictionary during the enumeration.
        /// </summary>
        public IEnumerable<string> EvictFailedAttempts(DateTimeOffset cutoff)
        {
            var toRemove = new List<string>();

            //for all the invalid api access attempts, remove ones that were before the cutoff
            foreach (var kvp in ipToAttemptMapping)
            {
                var attemptsForIp = kvp.Value;
                attemptsForIp.RemoveWhere(d => d.DateTimeAttempted < cutoff);
                if (attemptsForIp.Count == 0)
                    toRemove.Add(kvp.Key);
            }

            return toRemove;
        }
    }
}
