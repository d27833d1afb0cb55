using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public class SpaceGitCredentialSelector: ISpaceGitCredentialSelector
{
    readonly IEnumerable<SpaceGitCredential> gitCredentials;

    public SpaceGitCredentialSelector(IEnumerable<SpaceGitCredential> gitCredentials)
    {
        this.gitCredentials = gitCredentials;
    }
    
    /// <summary>
    /// Retrieves the Git credentials that match the specified repository URL based on their repository restriction patterns.
    /// </summary>
    /// <param name="repositoryUrl">The repository URL to match against the credential restrictions.</param>
    /// <returns>
    /// A tuple containing the matching Git credential and its name.
    /// Returns (null, null) if no credential matches the provided URL.
    /// </returns>
    public (GitRepositoryAccessCredential,string) GetMostSelectiveMatchingCredential(Uri repositoryUrl)
    {
        // Only enabled restrictions that allow the address are considered. The descending sort
        // puts the longest matching pattern first. OrderByDescending is a stable sort, so on equal
        // lengths the earlier credential in the input wins.
        var selectedCredential = gitCredentials
            .Where(c => c.RepositoryRestrictions.Enabled && c.RepositoryRestrictions.CanUseForRepository(repositoryUrl))
            .OrderByDescending(c => c.RepositoryRestrictions, new GitCredentialRepositoryRestrictionsComparer(repositoryUrl)).FirstOrDefault();
        // When nothing matches, both the credential and the name are null, so callers must check
        // before use.
        if(selectedCredential == null)
        {
            return (null, null);
        }
        // A reference by id is returned rather than the stored secret itself.
        var selectedCredentialReference = new ReferenceGitRepositoryAccessCredential(selectedCredential.Id.ToGitCredentialId());
        return (selectedCredentialReference, selectedCredential.Name);
    }

    public delegate SpaceGitCredentialSelector Factory(IEnumerable<SpaceGitCredential> gitCredentials);
}
