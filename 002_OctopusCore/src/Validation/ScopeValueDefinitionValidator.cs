/*
 * Validates a scope value definition by applying only the shared name check to its Name.
 */
using FluentValidation;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Validation
{
    public class ScopeValueDefinitionValidator : AbstractValidator<ScopeValueDefinition>
    {
        public ScopeValueDefinitionValidator()
        {
            RuleFor(p => p.Name).MustBeAValidName();
        }
    }
}
