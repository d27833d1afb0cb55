namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// One Git repository a release (or runbook snapshot) form offers for choosing: the step and Git
/// dependency it belongs to, the repository and default branch after variables are evaluated, the
/// reference chosen last release, and the credential or GitHub connection that reaches it.
/// </summary>
public class ReleaseTemplateGitResource
{
    public ReleaseTemplateGitResource(string actionName, string name, string repositoryUri, string defaultBranch, bool isResolvable)
    {
        ActionName = actionName;
        Name = name;
        RepositoryUri = repositoryUri;
        DefaultBranch = defaultBranch;
        IsResolvable = isResolvable;
    }

    public string ActionName { get; set; }
    public string Name { get; set; }
    public string RepositoryUri { get; set; }
    public string DefaultBranch { get; set; }
    public bool IsResolvable { get; set; }
    public string[] FilePathFilters { get; set; } = Array.Empty<string>();
    public GitReferenceResource? GitResourceSelectedLastRelease { get; set; }
    public string? GitCredentialId { get; set; }
    public string? GitHubConnectionId { get; set; }
}
