/*
 * Time-limited licence policy for the PriorityTask feature id, built on the injected clock and the
 * display name "Priority Task".
 */
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Time;
using Octopus.Core.Features.Licensing.Features;

namespace Octopus.Core.Features.ServerTasks
{
    public class PriorityTaskLicensePolicy : TimeLimitedLicencePolicy
    {
        public PriorityTaskLicensePolicy(IClock clock) : base(clock, "Priority Task")
        {
        }

        public override LicenseFeatureId Id  => PriorityTaskLicenseFeature.LicenseFeatureId;
    }
}
