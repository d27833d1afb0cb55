using FluentValidation;

namespace Octopus.Portal.ViewModels.Steps
{
    /// <summary>
    /// Typed on the view model, which derives from the post model, so the rules check Name and
    /// Instructions on both.
    /// </summary>
    public class EditManualStepPostModelValidator : AbstractValidator<EditManualStepViewModel>
    {
        public EditManualStepPostModelValidator()
        {
            RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
            RuleFor(m => m.Instructions).NotEmpty().WithMessage("Please enter some instructions for this step.");
        }
    }
}
