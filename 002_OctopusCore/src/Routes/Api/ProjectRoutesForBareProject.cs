/*
 * Adds the git conversion and compatibility-report routes. They are built with Route, so when the
 * ProjectPath carries no git ref they resolve directly under projects/{projectId}.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Routes.Api
{
    public class ProjectRoutesForBareProject : ProjectRoutesForProject
    {
        public ProjectRoutesForBareProject(RouteBuilder routeBuilder, ProjectPath projectPath) : base(routeBuilder, projectPath)
        {
        }

        public string ConvertToGit => Route("git/convert");
        public string GitCompatibilityReport => Route("git/compatibility-report");
    }
}
