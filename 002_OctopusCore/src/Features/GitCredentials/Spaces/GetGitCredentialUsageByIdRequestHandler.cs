/*
 * Reports which projects use a shared Git credential. It first fetches the credential and discards
 * the result, so the store's lookup behaviour applies before any project query. It then asks the
 * Git project data for projects using the credential with all permissions and, only if that finds
 * any, again without. The response lists the second set and counts how many of the first set the
 * second leaves out.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitCredentials.Spaces.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.GitCredentials.Spaces;

public class GetGitCredentialUsageByIdRequestHandler(
    IGitProjectData gitProjectData,
    IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialDocumentStore)
    : IHandleRequest<GetGitCredentialUsageByIdRequest, GetGitCredentialUsageByIdResponse>
{
    public async Task<GetGitCredentialUsageByIdResponse> Handle(GetGitCredentialUsageByIdRequest request,
        CancellationToken cancellationToken)
    {
        // The result is unused; the call only serves the lookup, for example the store's handling
        // of an unknown id.
        await gitCredentialDocumentStore.GetAsync(request.Id.Value, cancellationToken);

        var allProjectsUsingThisCredential =
            await gitProjectData.ProjectsUsingSharedCredential(request.Id, withAllPermissions: true,
                cancellationToken);

        // When nothing uses the credential, the second query is skipped and the response is an
        // empty list with a count of zero.
        if (allProjectsUsingThisCredential.Any())
        {
            var activeProjectsUsingThisCredential =
                await gitProjectData.ProjectsUsingSharedCredential(request.Id, withAllPermissions: false,
                    cancellationToken);

            // Example: 5 projects in the all-permissions query and 3 in the other give those 3
            // listed and a count of 2.
            return new GetGitCredentialUsageByIdResponse(
                activeProjectsUsingThisCredential
                    .Select(ToGetGitCredentialUsageByIdResponseProject).ToList(),
                allProjectsUsingThisCredential.Count - activeProjectsUsingThisCredential.Count
            );
        }

        return new GetGitCredentialUsageByIdResponse([], 0);
    }

    private static GetGitCredentialUsageByIdResponseProject ToGetGitCredentialUsageByIdResponseProject(
        Project source)
    {
        // A project not persisted with Git settings gets a null repository URL.
        var url = (source.PersistenceSettings as GitPersistenceSettings)?.Url;
        return new GetGitCredentialUsageByIdResponseProject
        {
            ProjectId = source.Id.ToProjectId(),
            Name = source.Name,
            Slug = source.Slug,
            RepositoryUrl = url
        };
    }
}
