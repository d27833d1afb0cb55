/*
 * Rejects a group form with an empty name, so the controller shows the form again with this
 * message.
 */
using FluentValidation;

namespace Octopus.Portal.Areas.Configuration.Models.Groups
{
    public class EditGroupModelValidator : AbstractValidator<EditGroupModel>
    {
        public EditGroupModelValidator()
        {
            RuleFor(m => m.Name).NotEmpty().WithMessage("Please enter a group name.");
        }
    }
}
