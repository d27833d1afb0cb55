/*
 * Maps a project document to the favourites summary contract. ToProjectSummary converts the id to
 * a typed ProjectId and takes the logo URL from GetProjectLogoLink. That method builds the
 * space-scoped API logo route for the project and resolves it with a version value from
 * CacheBuster.MakeKey.
 */
using Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.Mapping
{
    using ProjectSummary = Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts.ProjectSummary;
    static class ProjectExtensionMethods
    {
        public static ProjectSummary ToProjectSummary(this Project source)
        {
            var projectId = source.Id.ToProjectId();
            var logo = source.GetProjectLogoLink();

            return new ProjectSummary(
                source.SpaceId,
                source.Name,
                projectId,
                source.Slug,
                logo);
        }

        public static string GetProjectLogoLink(this Project source)
        {
            var projectId = source.Id.ToProjectId();
            // Git-persisted projects go through ToProjectPathOrTemplate with a null git ref; all
            // other projects use a plain project path.
            var projectPath = source.PersistenceSettings is GitPersistenceSettings ? (projectId, gitRef: (GitRef)null).ToProjectPathOrTemplate() : projectId.ToProjectPath();

            var url = Route.Api.ForSpace(source.SpaceId)
                .ForProject(projectPath)
                .Logo;

            // The anonymous object supplies the route's version value, computed from the project
            // itself.
            return url.Resolve(new
            {
                version = CacheBuster.MakeKey(source)
            });
        }
    }
}
