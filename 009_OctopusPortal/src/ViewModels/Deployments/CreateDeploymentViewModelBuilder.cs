/*
 * Builds the create-deployment form. CreateFrom starts a fresh model for a project and release,
 * calls Rebuild to fill the display data, and then copies the environment, skipped steps, comments
 * and redeploy flag from an optional earlier deployment. Rebuild can also run alone on a posted
 * model to restore what binding leaves out. It keeps that model's chosen environment and skipped
 * steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class CreateDeploymentViewModelBuilder
    {
        readonly IDocumentSession session;

        public CreateDeploymentViewModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public CreateDeploymentViewModel CreateFrom(Project project, Release release, Deployment template)
        {
            var model = new CreateDeploymentViewModel();
            model.ForceRedeployment = false;
            model.ProjectId = project.Id;
            model.ReleaseId = release.Id;

            Rebuild(model, project, release);

            if (template != null)
            {
                // This runs after Rebuild, so the template's environment replaces the selection
                // Rebuild made from the still-empty EnvironmentId.
                model.Environments = model.Environments.WithSelection(template.EnvironmentId).ToList();
                model.SkipSteps = template.SkipSteps ?? new List<string>();
                model.Comments = template.Comments;
                model.ForceRedeployment = template.ForceRedeployment;
            }
            return model;
        }

        public CreateDeploymentViewModel Rebuild(CreateDeploymentViewModel model, Project project, Release release)
        {
            var projectGroup = session.Load<ProjectGroup>(project.ProjectGroupId ?? ProjectGroup.DefaultId);

            var environments = session.Query<DeploymentEnvironment>()
                                .OrderBy(o => o.SortOrder)
                                .ToList();

            // The full list in environments still goes to the step models below. Only this copy is
            // narrowed to the environments the user may deploy to.
            var applicableEnvironments = environments.ToList();

            var feeds = session.Query<Feed>().ToList();

            applicableEnvironments = applicableEnvironments.Where(e => OctopusPrincipal.Current.IsAuthorizedFor<DeploymentCreatePermission>(e.Id, project.Id)).ToList();
            // An empty group list keeps every permitted environment; otherwise only the
            // environments it names stay.
            applicableEnvironments = applicableEnvironments.Where(e => projectGroup.Environments.Count > 0 ? projectGroup.Environments.Contains(e.Id) : true).ToList();

            model.Environments = applicableEnvironments.Select(
                e => new SelectListItem
                {
                    Text = e.Name,
                    Value = e.Id
                }).WithSelection(model.EnvironmentId).ToList();

            model.Project = ProjectResource.CreateFrom(project);
            model.Release = ReleaseResource.CreateFrom(project, release);

            // A new or posted model may carry null here. An empty list keeps IsSkipped from
            // failing in the view.
            model.SkipSteps = model.SkipSteps ?? new List<string>();
            model.Steps = release.Steps.Select(s => new StepModelBuilder().CreateFrom(s, feeds, environments)).ToList();

            //for now we are going to show the force download option if there are any package steps
            model.ShowForceDownload = release.Steps.Any(s => s is IPackageStep);
            // Force redeployment is offered only when at least one step both targets machines and
            // deploys a package.
            model.ShowForceRedeployment = release.Steps.Any(s => s is ITargetMachines && s is IPackageStep);
            return model;
        }
    }
}
