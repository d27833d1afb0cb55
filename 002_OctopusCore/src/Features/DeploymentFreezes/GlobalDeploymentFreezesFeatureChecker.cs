/*
 * Gates global deployment freeze operations on the license. CanUseGlobalDeploymentFreezes asks the
 * license checker about the feature type, and CheckGlobalDeploymentFreezes turns a no into a
 * DomainException carrying the policy's message.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.DeploymentFreezes;

public class GlobalDeploymentFreezesFeatureChecker (ILicenseChecker licenseChecker)
{
    public void CheckGlobalDeploymentFreezes()
    {
        if (!CanUseGlobalDeploymentFreezes())
        {
            throw new DomainException(GlobalDeploymentFreezeLicensePolicy.LicenseFeatureMissingMessage);
        }
    }

    public bool CanUseGlobalDeploymentFreezes()
    {
        return licenseChecker.CanUseFeature<GlobalDeploymentFreezeLicenseFeature>();
    }
}
