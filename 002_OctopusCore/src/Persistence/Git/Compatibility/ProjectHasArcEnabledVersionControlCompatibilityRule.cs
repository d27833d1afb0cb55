/*
 * Rejects converting a project to Git while automatic release creation is turned on, adding a
 * linked error to the response. The check reads only the project, so the method awaits an already
 * completed task to satisfy its async signature.
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Links;

namespace Octopus.Core.Persistence.Git.Compatibility;

public class ProjectHasArcEnabledVersionControlCompatibilityRule : IProjectVersionControlCompatibilityRule
{
    public async Task CheckCompatibility(Project project, GetProjectGitCompatibilityResponse compatibilityResponse, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        if (project.AutoCreateRelease)
        {
            compatibilityResponse.Errors.Add($"[Automatic Release Creation (ARC)]({OctoLink.Create("AutoReleaseCreation")}) is not supported in Git projects. Clear the ARC configuration before converting.");
        }
    }
}
