namespace CalvaDor.MessageContracts.Features.GitCredentials;

/// <summary>
/// A Git credential kept for the whole platform, outside any space: its name, description, details
/// and which repositories it may be used with.
/// </summary>
public class PlatformHubGitCredentialResource
{
    public PlatformHubGitCredentialResource(GitCredentialId id, string name, GitCredentialDetailsResource details, GitCredentialRepositoryRestrictionsResource repositoryRestrictions)
    {
        Id = id;
        Name = name;
        Details = details;
        RepositoryRestrictions = repositoryRestrictions;
    }

    public GitCredentialId Id { get; set; }

    public string Name { get; set; }

    public string? Description { get; set; }

    public GitCredentialDetailsResource Details { get; set; }

    public GitCredentialRepositoryRestrictionsResource RepositoryRestrictions { get; set; }
}
