using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.PlatformHub;

public static class ProjectLogoPathExtensionMethods
{
    /// <summary>
    /// The project's logo route with a cache-buster taken from the project, so the path changes
    /// whenever the project does. Git-backed projects resolve through the path-or-template form
    /// with no git ref.
    /// </summary>
    public static string GetProjectLogoPath(this Project project)
    {
        var projectId = project.Id.ToProjectId();
        var projectPathOrTemplate = project.PersistenceSettings is GitPersistenceSettings
            ? (projectId, (GitRef?)null).ToProjectPathOrTemplate()
            : projectId.ToProjectPath();

        return UrlTemplate.Resolve(Route.Api.ForSpace(project.SpaceId)
            .ForProject(projectPathOrTemplate)
            .Logo, new { c = CacheBuster.MakeKey(project) }, false);
    }
}
