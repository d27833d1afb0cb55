/*
 * Reports which projects use a Git credential. Handle first loads the credential so that an
 * unknown id fails before any project query runs. It then calls ProjectsUsingSharedCredential with
 * the flag set to true, and returns an empty result if that list has none. Otherwise it queries
 * again with the flag false, lists those projects, and reports how many projects are in the first
 * list but not the second.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Features.GitCredentials.MessageContracts;

namespace Octopus.Core.Features.GitCredentials;

public class GetGitCredentialUsageByIdRequestHandler : IHandleRequest<MessageContracts.GetGitCredentialUsageByIdRequest, MessageContracts.GetGitCredentialUsageByIdResponse>
{
    readonly IGitProjectData gitProjectData;
    readonly IReadOnlyDocumentStore<GitCredential, string> gitCredentialDocumentStore;

    public GetGitCredentialUsageByIdRequestHandler(IGitProjectData gitProjectData, IReadOnlyDocumentStore<GitCredential, string> gitCredentialDocumentStore)
    {
        this.gitProjectData = gitProjectData;
        this.gitCredentialDocumentStore = gitCredentialDocumentStore;
    }

    public async Task<MessageContracts.GetGitCredentialUsageByIdResponse> Handle(MessageContracts.GetGitCredentialUsageByIdRequest request, CancellationToken cancellationToken)
    {
        // Checking if credential exists
        await gitCredentialDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        
        // The boolean argument selects between the two project sets. This true-flag call also acts
        // as a cheap check for whether the credential is used at all.
        var allProjectsUsingThisCredential = await gitProjectData.ProjectsUsingSharedCredential(request.Id, true, cancellationToken);
        if (allProjectsUsingThisCredential.Any())
        {
            var projectsWithAccessToThisCredential = await gitProjectData.ProjectsUsingSharedCredential(request.Id, false, cancellationToken);

            return new MessageContracts.GetGitCredentialUsageByIdResponse(
                (from p in projectsWithAccessToThisCredential
                    select ToGetGitCredentialUsageByIdResponseProject(p)).ToList(),
                allProjectsUsingThisCredential.Count - projectsWithAccessToThisCredential.Count);
        }
            
        // Returns an empty array and a count of 0 without making the second query.
        return new MessageContracts.GetGitCredentialUsageByIdResponse(new MessageContracts.GetGitCredentialUsageByIdResponseProject[0], 0);
        
    }

    /// <summary>
    /// RepositoryUrl is null when the project's persistence settings are not
    /// GitPersistenceSettings.
    /// </summary>
    static MessageContracts.GetGitCredentialUsageByIdResponseProject ToGetGitCredentialUsageByIdResponseProject(Project source)
    {
        var projectPersistenceSettingsGit = source.PersistenceSettings as GitPersistenceSettings;
        var credUrl = projectPersistenceSettingsGit?.Url;
        
        return new MessageContracts.GetGitCredentialUsageByIdResponseProject
        {
            ProjectId = source.Id.ToProjectId(),
            Name = source.Name,
            Slug = source.Slug,
            RepositoryUrl = credUrl
        };
    }
}
