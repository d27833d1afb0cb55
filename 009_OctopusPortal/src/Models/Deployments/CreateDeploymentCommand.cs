/*
 * Creates a deployment of a release to an environment, together with the Deploy task that carries
 * it out. It loads the project, release and environment and checks the current user's permission.
 * It then picks an unused name and saves both documents in one SaveChanges.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.Security;
using Octopus.Portal.Application.Authentication;
using Octopus.Shared.Util;
using Raven.Client;
using System;
using System.Linq;

namespace Octopus.Portal.Models.Deployments
{
    public class CreateDeploymentCommand
    {
        private readonly IDocumentSession session;

        public CreateDeploymentCommand(IDocumentSession session)
        {
            this.session = session;
        }

        public Deployment Execute(CreateDeploymentPostModel model)
        {
            var project = session.Load<Project>(model.ProjectId);
            var release = session.Load<Release>(model.ReleaseId);
            var environment = session.Load<DeploymentEnvironment>(model.EnvironmentId);
            var priorDeployments = session.Query<Deployment>().Where(d => d.ReleaseId == release.Id && d.EnvironmentId == environment.Id).ToList();

            Octopus.Portal.Application.Authentication.OctopusPrincipal.Current.VerifyAuthorizedFor<DeploymentCreatePermission>(environment.Id, project.Id);

            // The name starts as "Deploy to" plus the environment name. It is made unique only
            // against the earlier deployments of this release to this environment, queried above.
            var name = Uniquifier.UniquifyStringFriendly("Deploy to " + environment.Name, s => priorDeployments.Any(p => p.Name == s));

            var obj = new Deployment(release.Id, project.Id, environment.Id, name);
            obj.ForceRedeployment = model.ForceRedeployment;
            obj.Comments = model.Comments;
            obj.SkipSteps = model.SkipSteps;
            // Storing the deployment first gives it its Id, which the task needs. TaskId is set
            // only after the task is stored, for the same reason.
            session.Store(obj);

            var task = new Core.Model.Task("Deploy", "Deploy " + project.Name + " release " + release.Version + " to " + environment.Name, obj.Id, DateTimeOffset.UtcNow);

            session.Store(task);
            obj.TaskId = task.Id;

            session.SaveChanges();
            return obj;
        }
    }
}
