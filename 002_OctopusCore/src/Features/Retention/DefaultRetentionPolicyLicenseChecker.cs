/*
 * Guards changes to the space default lifecycle release retention policy against the license. The
 * license checker judges the model, and an invalid result becomes a DomainException carrying its
 * reason, so callers must call Check before saving.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Retention;

namespace Octopus.Core.Features.Retention
{
    public class DefaultRetentionPolicyLicenseChecker : IDefaultRetentionPolicyLicenseChecker
    {
        private readonly ILicenseChecker licenseChecker;

        public DefaultRetentionPolicyLicenseChecker(ILicenseChecker licenseChecker)
        {
            this.licenseChecker = licenseChecker;
        }

        public void Check(SpaceDefaultLifecycleReleaseRetentionPolicy model)
        {
            var result = licenseChecker.CanSafelySetDefaultReleaseRetentionPolicy(model);
            if (!result.IsValid)
                throw new DomainException(result.Reason);
        }
    }
}
