/*
 * Turns a posted deployment request into a stored deployment, its deploy task and a queued event,
 * all committed by one session save. It loads the project, its group, the release and the
 * environment, then checks the user's permission, the project's disabled flag and the group's
 * environment list, throwing before anything is stored. Finally it gives the deployment a name
 * that is unique among earlier deployments of the same release to the same environment.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Shared.Util;
using Raven.Client;
using Raven.Client.Linq;

namespace Octopus.Portal.ViewModels.Deployments
{
    public class CreateDeploymentCommand
    {
        readonly IDocumentSession session;

        public CreateDeploymentCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public Deployment Execute(CreateDeploymentPostModel model)
        {
            var project = session.Load<Project>(model.ProjectId);
            var projectGroup = session.Load<ProjectGroup>(project.ProjectGroupId ?? ProjectGroup.DefaultId);
            var release = session.Load<Release>(model.ReleaseId);
            var environment = session.Load<DeploymentEnvironment>(model.EnvironmentId);
            // Earlier deployments of this release to this environment are used only to keep the
            // new deployment's name unique below.
            var priorDeployments = session.Query<Deployment>()
                                      .Where(p => p.ReleaseId == release.Id && p.EnvironmentId == environment.Id)
                                      .ToList();

            // Throws if the current user may not create deployments for this environment and
            // project, so nothing below is stored.
            OctopusPrincipal.Current.VerifyAuthorizedFor<DeploymentCreatePermission>(environment.Id, project.Id);

            if (project.IsDisabled)
            {
                var message = String.Format("The project '{0}' is disabled. Please re-enable it from the project settings tab in the Octopus web portal.", project.Name);
                throw new InvalidOperationException(message);
            }

            // An empty environment list on the group allows every environment; a non-empty list
            // allows only the environments it names.
            if (projectGroup.Environments.Count > 0 && !projectGroup.Environments.Contains(environment.Id))
            {
                var message = String.Format("The environment '{0}' is not in the list of allowed environments for this project group.", environment.Name);
                throw new InvalidOperationException(message);
            }

            // The base name is "Deploy to " plus the environment name. The uniquifier alters it
            // while the check finds an earlier deployment with the same name.
            var deploymentName = Uniquifier.UniquifyStringFriendly("Deploy to " + environment.Name, s => priorDeployments.Any(p => p.Name == s));

            var deployment = new Deployment(release.Id, project.Id, environment.Id, deploymentName)
            {
                ForceRedeployment = model.ForceRedeployment,
                ForcePackageDownload = model.ForcePackageDownload,
                Comments = model.Comments,
                SkipSteps = model.SkipSteps
            };
            session.Store(deployment);

            // Store has already given the deployment its Id, so the task can reference it here.
            var task = new Task("Deploy", "Deploy " + project.Name + " release " + release.Version + " to " + environment.Name, deployment.Id, DateTimeOffset.UtcNow);
            // The tag joins the posted project and environment ids with a slash, so every task for
            // the same project/environment pair carries the same tag.
            task.ConcurrencyTag = model.ProjectId + "/" + model.EnvironmentId;
            session.Store(task);
            session.Store(new DeploymentQueuedEvent(deployment.Id, project.Id, release.Id, OctopusPrincipal.Current.Id));

            // This is set after both Store calls, but it still persists: the session tracks the
            // stored deployment until SaveChanges below writes everything together.
            deployment.TaskId = task.Id;

            session.SaveChanges();

            return deployment;
        }
    }
}
