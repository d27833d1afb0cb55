/*
 * Builds the step index model for a project: every feed and deployment environment is loaded once,
 * then each of the project's steps is converted by StepModelBuilder against those lists and paired
 * with a resource form of the project.
 */
using System.Linq;
using System.Web;
using Octopus.Core.Model;
using Octopus.Core.Repositories;
using Octopus.Portal.Extensions;
using Raven.Client;
using Raven.Client.Linq;
using Octopus.Portal.Models;

namespace Octopus.Portal.ViewModels.Steps
{
    public class IndexModelBuilder
    {
        readonly IDocumentSession session;

        public IndexModelBuilder(IDocumentSession session)
        {
            this.session = session;
        }

        public IndexModel CreateFrom(Project project)
        {
            // Both lists are loaded before the loop, so each step conversion reuses them instead
            // of querying again.
            var feeds = session.Query<Feed>().ToList();
            var environments = session.Query<DeploymentEnvironment>().ToList();
            var stepBuilder = new StepModelBuilder();

            return new IndexModel()
                       {
                           Project = ProjectResource.CreateFrom(project),
                           Steps = project.Steps.Select(s => stepBuilder.CreateFrom(s, feeds, environments)).ToList()
                       };
        }
    }
}
