/*
 * Requires a package id and a feed id, and at least one destination machine.
 */
using FluentValidation;

namespace Octopus.Portal.Models.Steps
{
    public class EditPackageStepPostModelValidator : AbstractValidator<EditPackageStepPostModel>
    {
        public EditPackageStepPostModelValidator()
        {
            RuleFor(m => m.NuGetPackageId).NotEmpty().WithMessage("Please select a NuGet package.");
            RuleFor(m => m.FeedId).NotEmpty().WithMessage("Please select a NuGet feed.");
            // A null array fails as well as an empty one.
            RuleFor(m => m.DestinationMachineIds).Must(m => (m != null) && (m.Length > 0)).WithMessage("Please select at least one machine to deploy to.");
        }
    }
}
