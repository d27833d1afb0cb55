namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A commit of a project's repository, by its short and full hashes.
/// </summary>
public class GitCommitResource : ValidatedGitReferenceResource
{
    public GitCommitResource(string shortName, string canonicalName)
        : base(shortName, canonicalName)
    {
    }
}
