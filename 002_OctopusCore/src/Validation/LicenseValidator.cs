/*
 * Registers a License validator with no rules, so any License document passes.
 */
using FluentValidation;
using Octopus.Core.Model.Installation;

namespace Octopus.Core.Validation
{
    public class LicenseValidator : AbstractValidator<License>, IDocumentValidator<License>
    {
        public LicenseValidator()
        {
        }
    }
}
