/*
 * Form data posted when a package step is added or edited, checked by
 * EditPackageStepPostModelValidator.
 */
using FluentValidation.Attributes;

namespace Octopus.Portal.Models.Steps
{
    [Validator(typeof (EditPackageStepPostModelValidator))]
    public class EditPackageStepPostModel : EditStepPostModel
    {
        public string Slug { get; set; }
        public string NuGetPackageId { get; set; }
        public string FeedId { get; set; }
        public string[] DestinationMachineIds { get; set; }
    }
}
