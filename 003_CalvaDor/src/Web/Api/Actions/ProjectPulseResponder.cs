/*
 * Builds one pulse summary per requested project from its successful deployments, picking the
 * deployment whose environment has the highest sort order. Deployments and their environments are
 * read through the injected document session, then joined, grouped by project and reduced to one
 * entry each.
 */
using System.Linq;
using Octopus.Client.Model;
using Octopus.Platform.Documents.Model.Environments;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Web.Api;
using Raven.Client;

namespace CalvaDor.Web.Api.Actions
{
    public class ProjectPulseResponder : CustomActionResponder<ProjectPulseResponder>
    {
        readonly IDocumentSession session;

        public ProjectPulseResponder(IDocumentSession session)
        {
            this.session = session;
        }

        object Responder(dynamic parameters)
        {
            // The id parameter is split on commas only, without trimming, so "a,b" gives two ids
            // but "a, b" gives " b" as the second.
            var projectIds = ((string) parameters.id).Split(new[] {','});
            var deployments = session.GetAnySuccessfulDeploymentsSincePerEnvironmentForProjectIds(projectIds);
            // Environments are loaded in one batch, and Distinct keeps each one from being
            // requested twice.
            var environments = session.Load<DeploymentEnvironment>(deployments.Select(d => d.EnvironmentId).Distinct());

            // The inner join drops any deployment whose environment did not load; within a
            // project, sort orders 1 and 3 pick the deployment in the environment with 3.
            var deploymentsGrouped = from deployment in deployments
                                     join environment in environments on deployment.EnvironmentId equals environment.Id
                                     let de = new { deployment, environment }
                                     group de by de.deployment.ProjectId into project
                                     let ms = project.OrderByDescending(e => e.environment.SortOrder).FirstOrDefault()
                                     where ms != null
                                     select new ProjectPulseResource
                                     {
                                         Id = "pulse-" + project.Key,
                                         ProjectId = project.Key,
                                         MostSignificantDeploymentId = ms.deployment.Id,
                                         EnvironmentId = ms.environment.Id,
                                         EnvironmentName = ms.environment.Name,
                                         Deployed = ms.deployment.Created
                                     };

            // The query is deferred, so it runs only when the caller enumerates it.
            return deploymentsGrouped;
        }
    }
}
