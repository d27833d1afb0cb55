namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A branch of a project's repository: its short and canonical names and whether the project
/// protects it.
/// </summary>
public class GitBranchResource : IResource
{
    public GitBranchResource(string name, string canonicalName, bool isProtected = false)
    {
        Name = name;
        CanonicalName = canonicalName;
        IsProtected = isProtected;
    }

    public string Id => CanonicalName;

    public string Name { get; set; }

    public string CanonicalName { get; set; }

    public bool IsProtected { get; set; }

    public LinkCollection Links { get; set; } = new();
}
