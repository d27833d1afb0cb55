/*
 * Requires a name, a PowerShell script and at least one machine role for a script step.
 */
using System.Linq;
using FluentValidation;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditScriptStepModelValidator : AbstractValidator<EditScriptStepModel>
    {
        public EditScriptStepModelValidator()
        {
            RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
            RuleFor(m => m.Script).NotEmpty().WithMessage("Please enter your PowerShell script.");
            RuleFor(m => m.SelectedRoles).Must(BeGreaterThanZero).WithMessage("Please select at least one machine role to run the script on.");
        }

        protected bool BeGreaterThanZero(DocumentReferenceCollection items)
        {
            if (items == null)
                return false;

            // Blank entries do not count, so [" ", ""] fails while [" ", "web"] passes; null fails
            // too.
            return items.Any(i => !string.IsNullOrWhiteSpace(i));
        }
    }
}
