/*
 * Computes two project base paths once, at construction. Later calls join a relative template onto
 * one of them through RouteBuilder: BareProjectRoute always uses the plain path, and Route uses
 * the path that may contain a git ref.
 */
using System;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Routes.Api
{
    public abstract class ProjectScopedRoutes
    {
        readonly RouteBuilder routeBuilder;
        readonly string baseRoute;
        readonly string bareBaseRoute;

        protected ProjectScopedRoutes(RouteBuilder routeBuilder, ProjectPath projectPath)
        {
            // A null path throws ArgumentNullException before any field is assigned.
            ArgumentNullException.ThrowIfNull(projectPath, nameof(projectPath));
            this.routeBuilder = routeBuilder;
            // For a ProjectPathWithGitRef, baseRoute appends the GitRefParameter value after the
            // project id. Any other path makes baseRoute equal to bareBaseRoute.
            this.baseRoute = projectPath is ProjectPathWithGitRef gitRefProjectPath
                ? $"projects/{projectPath.ProjectId}/{ProjectPathWithGitRef.GitRefParameter(gitRefProjectPath.GitRef)}"
                : $"projects/{projectPath.ProjectId}";
            this.bareBaseRoute = $"projects/{projectPath.ProjectId}";
        }

        public virtual string BareProjectRoute(string template)
        {
            return routeBuilder.RouteForApi(bareBaseRoute, template);
        }

        public virtual string Route(string template)
        {
            return routeBuilder.RouteForApi(baseRoute, template);
        }
    }
}
