using FluentValidation;

namespace Octopus.Portal.ViewModels.Steps
{
    /// <summary>
    /// Typed on the post model, from which the view model derives, so the rules check Name and
    /// Instructions on both.
    /// </summary>
    public class EditManualStepPostModelValidator : AbstractValidator<EditManualStepPostModel>
    {
        public EditManualStepPostModelValidator()
        {
            RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a name for this step.");
            RuleFor(m => m.Instructions).NotEmpty().WithMessage("Please enter some instructions for this step.");
        }
    }
}
