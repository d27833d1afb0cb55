/*
 * Carries the license messages produced by one license check, exposed read-only exactly as handed
 * to the constructor.
 */
using System.Collections.Generic;

namespace CalvaDor.ExecutionsV2.Model.Licensing
{
    public class ExecutionsLicenseCheckResult
    {
        public ExecutionsLicenseCheckResult(IReadOnlyList<ExecutionsLicenseMessage> licenseMessages)
        {
            LicenseMessages = licenseMessages;
        }

        public IReadOnlyList<ExecutionsLicenseMessage> LicenseMessages { get; }
    }
}
