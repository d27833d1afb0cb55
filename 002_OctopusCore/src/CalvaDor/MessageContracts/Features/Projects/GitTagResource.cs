namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A tag of a project's repository, by its short and canonical names.
/// </summary>
public class GitTagResource : ValidatedGitReferenceResource
{
    public GitTagResource(string shortName, string canonicalName)
        : base(shortName, canonicalName)
    {
    }
}
