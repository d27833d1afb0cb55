/*
 * Time-limited license feature identified as "PriorityTask"; Create builds an instance whose
 * ValidTo date bounds the licence, and the parser and policy use the same static id.
 */
using Octopus.Core.Features.Licensing.Features;
using Octopus.Core.Features.Licensing.LicenseKeys;
using NodaTime;

namespace Octopus.Core.Features.ServerTasks
{
    public class PriorityTaskLicenseFeature : TimeLimitedLicenseFeature
    {
        public static readonly LicenseFeatureId LicenseFeatureId = new LicenseFeatureId("PriorityTask");

        public override LicenseFeatureId Id => LicenseFeatureId;

        public static PriorityTaskLicenseFeature Create(LocalDate validTo)
        {
            return new PriorityTaskLicenseFeature
            {
                ValidTo = validTo
            };
        }
   }
}
