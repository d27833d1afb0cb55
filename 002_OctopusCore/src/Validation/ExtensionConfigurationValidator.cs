/*
 * Validates an extension configuration by applying the shared name rule to its Name; no other
 * property is checked.
 */
using FluentValidation;
using Octopus.Core.Model.Extensions;

namespace Octopus.Core.Validation
{
    public class ExtensionConfigurationValidator : AbstractValidator<ExtensionConfiguration>, IDocumentValidator<ExtensionConfiguration>
    {
        public ExtensionConfigurationValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName<ExtensionConfiguration>();
        }
    }
}
