/*
 * Builds and checks the form model for creating a deployment. CreateFrom calls Rebuild, which
 * loads environments and feeds from the session and fills in the lookup data. CreateFrom then
 * copies values from an optional template deployment. The validator reloads the release by
 * ReleaseId on each rule, so it checks the posted ids against stored data rather than trusting the
 * form.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using NuGet;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Releases;
using Octopus.Portal.Models.Steps;
using Raven.Abstractions.Extensions;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Portal.Models.Deployments
{
    /// <summary>
    /// Extends the posted fields with the display data the form needs, which Rebuild fills in.
    /// </summary>
    public class CreateDeploymentViewModel : CreateDeploymentPostModel
    {
        public IList<SelectListItem> Environments { get; set; }
        public IList<StepModel> Steps { get; set; }
        public ProjectModel Project { get; set; }
        public ReleaseModel Release { get; set; }
    }

    public class CreateDeploymentViewModelBuilder
    {
        readonly IDocumentSession session;

        public CreateDeploymentViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        /// <summary>
        /// The template is optional. Without one, EnvironmentId and Comments stay null,
        /// ForceRedeployment is false and SkipSteps is the empty list that Rebuild sets.
        /// </summary>
        public CreateDeploymentViewModel CreateFrom(Project project, Release release, Deployment template)
        {
            var model = new CreateDeploymentViewModel
            {
                ForceRedeployment = false,
                ProjectId = project.Id,
                ReleaseId = release.Id
            };
            // Rebuild runs before the template values are copied, so EnvironmentId is still null
            // when Rebuild builds the selection list.
            Rebuild(model, project, release);

            if (template != null)
            {
                // This reapplies WithSelection with the template's environment, because the list
                // Rebuild built had no environment id to select.
                model.Environments = model.Environments.WithSelection(template.EnvironmentId).ToList();
                // A template without skipped steps still yields an empty list, which keeps
                // IsSkipped usable.
                model.SkipSteps = template.SkipSteps ?? new List<string>();
                model.Comments = template.Comments;
                model.ForceRedeployment = template.ForceRedeployment;
            }
            return model;
        }

        /// <summary>
        /// Rebuild replaces every lookup field on the model. It keeps the posted EnvironmentId and
        /// SkipSteps, and only swaps a null SkipSteps for an empty list.
        /// </summary>
        public CreateDeploymentViewModel Rebuild(CreateDeploymentViewModel model, Project project, Release release)
        {
            // Ordering by SortOrder here sets the order of the options in the dropdown.
            var environments = session.Query<DeploymentEnvironment>().OrderBy(o => o.SortOrder).ToList();

            // Filter the environments so that the user only sees the ones that apply
            var applicableEnvironments = environments.Where(e => release.Steps.OfType<ITargetMachines>()
                .SelectMany(s => s.DestinationMachines)
                .Any(d => d.EnvironmentId == e.Id)).ToList();

            var feeds = session.Query<Feed>().ToList();

            // The permission filter runs after the release filter, so the user sees only
            // environments that the release targets and that they may deploy this project to.
            applicableEnvironments = applicableEnvironments.Where(e => OctopusPrincipal.Current.IsAuthorizedFor<DeploymentCreatePermission>(e.Id, project.Id)).ToList();

            model.Environments = applicableEnvironments.Select(e => new SelectListItem { Text = e.Name, Value = e.Id }).WithSelection(model.EnvironmentId).ToList();
            model.Project = new ProjectModelBuilder().CreateFrom(project);
            model.Release = new ReleaseModelBuilder().CreateFrom(release);
            model.SkipSteps = model.SkipSteps ?? new List<string>();
            // The steps are built with the full, unfiltered environment list, so a step can name
            // destinations in environments the user cannot deploy to.
            model.Steps = release.Steps.Select(s => new StepModelBuilder().CreateFrom(s, feeds, environments)).ToList();

            return model;
        }
    }

    /// <summary>
    /// Each rule that needs the release loads it through the session again, using the posted
    /// ReleaseId.
    /// </summary>
    public class CreateDeploymentViewModelValidator : FluentValidation.AbstractValidator<CreateDeploymentViewModel>
    {
        readonly IDocumentSession session;

        public CreateDeploymentViewModelValidator(IDocumentSession session)
        {
            this.session = session;

            // This rule accepts lengths from 0 to 10,000 characters inclusive.
            RuleFor(m => m.Comments).Length(0, 10000).WithMessage("Comments should be less than 10,000 characters. If you need to include more information, we suggest adding the notes to a wiki page or a document management system, and adding a link here instead.");
            // This catches a form that pairs a release with a ProjectId that the release does not
            // belong to.
            RuleFor(m => m.ReleaseId).Must(BeForTheSameProject).WithMessage("Unexpected error: the selected release ID does not match the current project ID. Please return to the project releases page and try again.");
            RuleFor(m => m.SkipSteps).Must(NotHaveEveryStepSelected).WithMessage("If every step is skipped, there would be nothing to deploy. Please ensure that at least one step is not skipped.");
            RuleFor(m => m.SkipSteps).Must(ExistInTheRelease).WithMessage("Unexpected error: at least one skipped step does not belong to the release.");
        }

        bool BeForTheSameProject(CreateDeploymentViewModel model, string releaseId)
        {
            var actual = session.Load<Release>(releaseId);
            return actual.ProjectId == model.ProjectId;
        }

        bool NotHaveEveryStepSelected(CreateDeploymentViewModel model, IList<string> skipped)
        {
            var actual = session.Load<Release>(model.ReleaseId);
            // Duplicate ids are counted once. With 3 release steps, skipping a, a and b gives 2
            // distinct ids, and 3 > 2 passes. Skipping a, b and c gives 3, and 3 > 3 fails.
            return skipped == null || skipped.Count == 0 || actual.Steps.Count > skipped.Distinct().Count();
        }

        bool ExistInTheRelease(CreateDeploymentViewModel model, IList<string> skipped)
        {
            var release = session.Load<Release>(model.ReleaseId);
            // Null or empty passes. Otherwise each skipped id must equal the Id of some step in
            // the stored release.
            return skipped == null || skipped.Count == 0 || skipped.All(a => release.Steps.Any(b => a == b.Id));
        }
    }
}
