/*
 * Builds the step list page for a project. Feeds and environments are loaded once and passed to a
 * single StepModelBuilder, which converts each project step while keeping the project's step
 * order.
 */
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models.Projects;

namespace Octopus.Portal.Models.Steps
{
    public class IndexModelBuilder
    {
        private readonly Raven.Client.IDocumentSession session;

        public IndexModelBuilder(Raven.Client.IDocumentSession session)
        {
            this.session = session;
        }

        public IndexModel CreateFrom(Project project)
        {
            var feeds = session.Query<Feed>().ToList();
            var environments = session.Query<DeploymentEnvironment>().ToList();
            var stepBuilder = new StepModelBuilder();
            return new IndexModel
            {
                Project = new ProjectModelBuilder().CreateFrom(project),
                Steps = project.Steps.Select(s => stepBuilder.CreateFrom(s, feeds, environments)).ToList()
            };
        }
    }
}
