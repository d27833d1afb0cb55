/*
 * Requires a package id, a feed and at least one role; unlike the script-step check, blank role
 * entries still pass if the list is not empty.
 */
using FluentValidation;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Steps
{
    public class EditPackageStepModelValidator : AbstractValidator<EditPackageStepModel>
    {
        public EditPackageStepModelValidator()
        {
            RuleFor(m => m.NuGetPackageId).NotEmpty().WithMessage("Please select a NuGet package.");
            RuleFor(m => m.FeedId).NotEmpty().WithMessage("Please select a NuGet feed.");
            RuleFor(m => m.SelectedRoles).Must(m => m != null && m.Count > 0).WithMessage("Please select at least one machine role to deploy to.");
        }
    }
}
