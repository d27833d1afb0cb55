namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A branch of a project's repository: its short and canonical names and whether the project
/// protects it.
/// </summary>
public class GitBranchResource : ValidatedGitReferenceResource
{
    public GitBranchResource(string shortName, string canonicalName, bool isProtected = false)
        : base(shortName, canonicalName)
    {
        IsProtected = isProtected;
    }

    public bool IsProtected { get; set; }
}
