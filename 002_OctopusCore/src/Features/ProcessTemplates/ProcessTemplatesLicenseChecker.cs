/*
 * Wraps the general license checker for the process templates feature. CanUseProcessTemplates
 * answers whether the feature is licensed. CheckProcessTemplates throws a DomainException with the
 * policy's missing-feature message when it is not, and handlers call it first.
 */
using NodaTime;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class ProcessTemplatesLicenseChecker
    {
        private readonly ILicenseChecker licenseChecker;

        public ProcessTemplatesLicenseChecker(ILicenseChecker licenseChecker)
        {
            this.licenseChecker = licenseChecker;
        }

        public void CheckProcessTemplates()
        {
            if (!CanUseProcessTemplates())
            {
                throw new DomainException(ProcessTemplatesLicensePolicy.LicenseFeatureMissingMessage);
            }
        }

        public bool CanUseProcessTemplates()
        {
            return licenseChecker.CanUseFeature<ProcessTemplatesLicenseFeature>();
        }
    }
}
