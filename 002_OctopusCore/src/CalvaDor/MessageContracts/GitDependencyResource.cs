namespace CalvaDor.MessageContracts;

/// <summary>
/// A Git repository an action uses, as the API carries it: the repository and its default
/// branch, which files it needs, and the credential to reach it with (its type named as text).
/// The action's primary dependency has an empty name.
/// </summary>
public class GitDependencyResource
{
    public GitDependencyResource(string name, string repositoryUri, string defaultBranch, string gitCredentialType)
    {
        Name = name ?? string.Empty;
        RepositoryUri = repositoryUri;
        DefaultBranch = defaultBranch;
        GitCredentialType = gitCredentialType;
    }

    public string Name { get; set; }

    public string RepositoryUri { get; set; }

    public string DefaultBranch { get; set; }

    public string GitCredentialType { get; set; }

    public string[] FilePathFilters { get; set; } = System.Array.Empty<string>();

    public string? GitCredentialId { get; set; }

    public string? GitHubConnectionId { get; set; }

    public string? StepPackageInputsReferenceId { get; set; }
}
