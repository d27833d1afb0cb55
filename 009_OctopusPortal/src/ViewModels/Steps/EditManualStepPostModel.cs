/*
 * Carries the manual-step fields posted back from the form; the attribute ties it to
 * EditManualStepPostModelValidator for the Name and Instructions checks.
 */
using System.Web.Mvc;
using FluentValidation.Attributes;
using Octopus.Core.Model;

namespace Octopus.Portal.ViewModels.Steps
{
    [Validator(typeof(EditManualStepPostModelValidator))]
    public class EditManualStepPostModel : EditStepModel
    {
        public string Slug { get; set; }
        public string Instructions { get; set; }
        public string SelectedGroupId { get; set; }
        public DocumentReferenceCollection SelectedEnvironments { get; set; }
    }
}
