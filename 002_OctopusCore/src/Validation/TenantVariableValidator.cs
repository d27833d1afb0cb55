/*
 * Checks a tenant variable: its owner id and tenant id must each pass the shared id rule.
 */
using FluentValidation;
using Octopus.Core.Model.Variables;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Validation
{
    public class TenantVariableValidator : AbstractValidator<TenantVariable>, IDocumentValidator<TenantVariable>
    {
        public TenantVariableValidator()
        {
            // Ids use a 50-character limit, shorter than the 200 used for names.
            RuleFor(t => t.OwnerId).MustBeAValidId(50);
            RuleFor(t => t.TenantId).MustBeAValidId(50);
        }
    }
}
