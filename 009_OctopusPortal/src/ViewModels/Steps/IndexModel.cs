/*
 * Builds the step list page for a project. Feeds and environments are queried once, and the same
 * lists are passed to StepModelBuilder for every step, so each step's display model comes out in
 * the project's step order.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.ViewModels.Steps
{
    public class IndexModel
    {
        public ProjectResource Project { get; set; }
        public IList<StepModel> Steps { get; set; }

        public static IndexModel CreateFrom(IDocumentSession session, Project project)
        {
            var feeds = session.Query<Feed>().ToList();
            var environments = session.Query<DeploymentEnvironment>().ToList();

            var stepBuilder = new StepModelBuilder();

            return new IndexModel
            {
                Project = ProjectResource.CreateFrom(project),
                Steps = project.Steps.Select(s => stepBuilder.CreateFrom(s, feeds, environments)).ToList(),
            };
        }
    }
}
