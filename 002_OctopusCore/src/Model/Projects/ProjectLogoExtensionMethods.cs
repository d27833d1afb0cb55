using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Routes;
using Octopus.Core.Util;

namespace Octopus.Core.Model.Projects
{
    public static class ProjectLogoExtensionMethods
    {
        /// <summary>
        /// The project's logo link with its cache-buster key. Git-backed projects get a path built
        /// with no git ref, so the link does not pin to a branch, as the project summaries build it.
        /// </summary>
        public static string GetProjectLogoPath(this Project project)
        {
            var projectId = project.Id.ToProjectId();
            var projectPath = project.PersistenceSettings is GitPersistenceSettings
                ? (projectId, (GitRef?)null).ToProjectPathOrTemplate()
                : projectId.ToProjectPath();

            return UrlTemplate.Resolve(Route.Api.ForSpace(project.SpaceId).ForProject(projectPath).Logo, new { cb = CacheBuster.MakeKey(project) }, false);
        }
    }
}
