namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Another named reference of a project's repository (neither branch nor tag): its short and
/// canonical names and whether the project protects it.
/// </summary>
public class GitNamedRefByNameResource : ValidatedGitReferenceResource
{
    public GitNamedRefByNameResource(string shortName, string canonicalName, bool isProtected = false)
        : base(shortName, canonicalName)
    {
        IsProtected = isProtected;
    }

    public bool IsProtected { get; set; }
}
