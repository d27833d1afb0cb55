/*
 * Reports a hash of the license serial number, escaped for use in a URI, or an empty string when
 * there is none.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicenseSerialNumberCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicenseSerialNumberCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "serial";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var serial = cachedLicenseChecker.CheckCurrentLicense().GetSerialNumberHash();
            // Null, empty or whitespace-only hashes all become an empty string, so the key is
            // always present in the output.
            return string.IsNullOrWhiteSpace(serial) ? 
                new KeyValuePair<string, object>(TelemetryKey, string.Empty) : 
                new KeyValuePair<string, object>(TelemetryKey, Uri.EscapeDataString(serial));
        }
    }
}
