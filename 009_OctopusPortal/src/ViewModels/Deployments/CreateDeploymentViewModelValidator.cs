/*
 * Validates a create-deployment form against the stored release. It limits the length of the
 * comments, checks that the release belongs to the posted project, and checks that every skipped
 * step is a real step of the release without covering all of them. Each custom rule loads the
 * release by the posted id through the shared session.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class CreateDeploymentViewModelValidator : AbstractValidator<CreateDeploymentViewModel>
    {
        readonly IDocumentSession session;

        public CreateDeploymentViewModelValidator(IDocumentSession session)
        {
            this.session = session;

            RuleFor(m => m.Comments).Length(0, 10000)
                .WithMessage("Comments should be less than 10,000 characters. If you need to include more information, we suggest adding the notes to a wiki page or a document management system, and adding a link here instead.");

            RuleFor(m => m.ReleaseId).Must(BeForTheSameProject)
                .WithMessage("Unexpected error: the selected release ID does not match the current project ID. Please return to the project releases page and try again.");

            RuleFor(m => m.SkipSteps).Must(NotHaveEveryStepSelected)
                .WithMessage("If every step is skipped, there would be nothing to deploy. Please ensure that at least one step is not skipped.");

            RuleFor(m => m.SkipSteps).Must(ExistInTheRelease)
                .WithMessage("Unexpected error: at least one skipped step does not belong to the release.");
        }

        bool BeForTheSameProject(CreateDeploymentViewModel model, string releaseId)
        {
            var release = session.Load<Release>(releaseId);
            // A release that belongs to another project fails the rule, which stops a tampered
            // post from deploying it under this project.
            return release.ProjectId == model.ProjectId;
        }

        bool NotHaveEveryStepSelected(CreateDeploymentViewModel model, IList<string> skipped)
        {
            var release = session.Load<Release>(model.ReleaseId);

            // Duplicates are removed before counting. With three steps, skipping the same step
            // twice counts as one (3 > 1) and passes, while skipping all three fails (3 > 3 is
            // false).
            return skipped == null || skipped.Count == 0 || release.Steps.Count > skipped.Distinct().Count();
        }

        bool ExistInTheRelease(CreateDeploymentViewModel model, IList<string> skipped)
        {
            var release = session.Load<Release>(model.ReleaseId);

            // Every skipped id must match some step's Id in the release. A single unknown id fails
            // the whole list.
            return skipped == null || skipped.Count == 0 || skipped.All(a => release.Steps.Any(b => a == b.Id));
        }
    }
}
