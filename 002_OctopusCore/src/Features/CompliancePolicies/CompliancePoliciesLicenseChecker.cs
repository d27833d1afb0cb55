/*
 * Answers whether the license allows compliance policies by asking the injected license checker
 * about CompliancePoliciesLicenseFeature.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePoliciesLicenseChecker
{
    private readonly ILicenseChecker licenseChecker;

    public CompliancePoliciesLicenseChecker(ILicenseChecker licenseChecker)
    {
        this.licenseChecker = licenseChecker;
    }

    /// <summary>
    /// Returns quietly when licensed; otherwise throws a DomainException carrying the policy's
    /// missing-feature message.
    /// </summary>
    public void CheckAndThrow()
    {
        if (CanUse())
        {
            return;
        }

        throw new DomainException(CompliancePoliciesLicensePolicy.LicenseFeatureMissingMessage);
    }

    public bool CanUse()
    {
        return licenseChecker.CanUseFeature<CompliancePoliciesLicenseFeature>();
    }
}
