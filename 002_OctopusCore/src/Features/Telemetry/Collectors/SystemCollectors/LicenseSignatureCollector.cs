/*
 * Reports the base64 signature of the initial license key, URL-encoded, or an empty string when
 * there is none.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class LicenseSignatureCollector : ISystemTelemetryCollector
    {
        private readonly ICachedLicenseChecker cachedLicenseChecker;

        public LicenseSignatureCollector(ICachedLicenseChecker cachedLicenseChecker)
        {
            this.cachedLicenseChecker = cachedLicenseChecker;
        }

        public string TelemetryKey => "licensesignature";


        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The null-conditional read gives null when there is no initial license key. The check
            // below folds that case into the empty-string result, together with blank signatures.
            var signature = cachedLicenseChecker.CheckCurrentLicense().InitialLicenseKey?.SignatureBase64;
            return string.IsNullOrWhiteSpace(signature) ?
                new KeyValuePair<string, object>(TelemetryKey, string.Empty) :
                new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(signature));
        }
    }
}
