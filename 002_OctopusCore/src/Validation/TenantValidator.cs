/*
 * Checks a tenant name twice, once as a name and once as a path segment, both limited to 200
 * characters.
 */
using FluentValidation;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Validation;

namespace Octopus.Core.Validation
{
    public class TenantValidator : AbstractValidator<Tenant>, IDocumentValidator<Tenant>
    {
        public TenantValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName(200);
            RuleFor(p => p.Name).MustBeAValidPathSegment(200);
        }
    }
}
