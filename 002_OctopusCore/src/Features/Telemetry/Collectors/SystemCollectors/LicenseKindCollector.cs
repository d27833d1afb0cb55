/*
 * Reports the product kind guessed from the effective license key, sent as URL-encoded text.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicenseKindCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicenseKindCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensekind";


        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // This reads EffectiveLicenseKey, while the signature collector reads
            // InitialLicenseKey instead.
            var licenseKey = cachedLicenseChecker.CheckCurrentLicense().EffectiveLicenseKey;
            var guessProduct = licenseKey.GuessProduct();
            // The guessed value goes through ToString and then encoding, so the telemetry carries
            // a string, not the guessed value itself.
            return new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(guessProduct.ToString()));
        }
    }
}
