/*
 * Adds routes for a version-controlled project; its ProjectPathWithGitRef makes the base route
 * used by Route include the git ref segment.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Routes.Api
{
    public class ProjectRoutesForGitProject : ProjectRoutesForProject
    {
        public ProjectRoutesForGitProject(RouteBuilder routeBuilder, ProjectPathWithGitRef projectPath) : base(routeBuilder, projectPath)
        {
        }
        /// <summary>
        /// The branch, tag, ref and commit listings use BareProjectRoute, so they omit the git ref.
        /// Only GitRunbooks below uses Route and carries the ref.
        /// </summary>
        public string GetBranches => BareProjectRoute("git/branches{/name}{?skip,take,searchByName,refresh}");
        public string GetTags => BareProjectRoute("git/tags{/name}{?skip,take,searchByName,refresh}");
        public string GetNamedRefs => BareProjectRoute("git/refs{/name}{?skip,take,searchByName,refresh}");
        public string GetCommits => BareProjectRoute("git/commits{/hash}{?skip,take,refresh}");
        public string RepositoryModified => BareProjectRoute("git/modified");
        public string ValidateGitRef => BareProjectRoute("git/validate");
        public string MigrateVariablesToGit => BareProjectRoute("git/migrate-variables");
        public string GitRunbooks => Route("runbooks{?skip,take,partialName}");
    }
}
