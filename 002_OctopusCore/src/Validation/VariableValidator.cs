using FluentValidation;
using Octopus.Variables;

namespace Octopus.Core.Validation
{
    /// <summary>
    /// Checks one variable before the variable updater stores it. The updater hands over the
    /// trimmed name it was sent, which may be missing; the scope and prompt checks stay in the updater.
    /// </summary>
    public class VariableValidator : AbstractValidator<VariableDeclaration>
    {
        public VariableValidator()
        {
            RuleFor(v => v.Name).NotEmpty();
        }
    }
}
