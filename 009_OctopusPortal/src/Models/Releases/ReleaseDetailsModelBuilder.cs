/*
 * Assembles the release details page model by querying the session for every environment, every
 * feed and the release's deployments, then turning each piece into view data through the per-type
 * model builders. The environment list is sorted by SortOrder once and reused for the environment
 * list and for the deployment, step and variable builders.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models.Deployments;
using Octopus.Portal.Models.Environments;
using Octopus.Portal.Models.Projects;
using Octopus.Portal.Models.Steps;
using Octopus.Portal.Models.Variables;
using Raven.Client.Linq;

namespace Octopus.Portal.Models.Releases
{
    public class ReleaseDetailsModelBuilder
    {
        private readonly Raven.Client.IDocumentSession session;

        public ReleaseDetailsModelBuilder(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        public ReleaseDetailsModel CreateFrom(Project project, Release release)
        {
            var environments = session.Query<DeploymentEnvironment>().OrderBy(e => e.SortOrder).ToList();
            var feeds = session.Query<Feed>().ToList();
            var releaseId = release.Id;
            // Include pre-fetches each deployment's task along with this query, so the later
            // session.Load<Task> for each deployment is answered from the session; deployments
            // come newest first.
            var deployments = session.Query<Deployment>().Include(d => d.TaskId).Where(d => d.ReleaseId == releaseId).OrderByDescending(r => r.Created).ToList();

            // Deployments with no TaskId get a null task. Packages keep only the steps that
            // StepModelBuilder turns into PackageStepModel, and other step kinds are dropped.
            // Variables are sorted by name, with Id breaking ties.
            return new ReleaseDetailsModel
            {
                Id = release.Id,
                Project = new ProjectModelBuilder().CreateFrom(project),
                Release = new ReleaseModelBuilder().CreateFrom(release),
                Deployments = deployments.Select(d => new DeploymentModelBuilder().CreateFrom(d, d.TaskId == null ? null : session.Load<Task>(d.TaskId), environments)).ToList(),
                Environments = environments.Select(e => new EnvironmentModelBuilder().CreateFrom(e)).ToList(),
                Packages = release.Steps.Select(s => new StepModelBuilder().CreateFrom(s, feeds, environments)).OfType<PackageStepModel>().ToList(),
                Variables = release.Variables.Select(v => new VariableModelBuilder().CreateFrom(v, environments, release.Steps, feeds)).OrderBy(v => v.Name).ThenBy(v => v.Id).ToList()
            };
        }
    }
}
