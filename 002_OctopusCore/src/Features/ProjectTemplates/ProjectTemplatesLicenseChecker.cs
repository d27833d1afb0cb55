/*
 * Gates project template use on the license: CanUseProjectTemplates asks the license checker for
 * the project templates feature, and CheckProjectTemplates throws a DomainException with the
 * policy's message when it is missing.
 */
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.ProjectTemplates;

public class ProjectTemplatesLicenseChecker
{
    readonly ILicenseChecker licenseChecker;

    public ProjectTemplatesLicenseChecker(ILicenseChecker licenseChecker) => this.licenseChecker = licenseChecker;

    public void CheckProjectTemplates()
    {
        if (!CanUseProjectTemplates())
        {
            throw new DomainException(ProjectTemplatesLicensePolicy.LicenseFeatureMissingMessage);
        }
    }

    public bool CanUseProjectTemplates() => licenseChecker.CanUseFeature<ProjectTemplatesLicenseFeature>();
}
