namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A Git reference that was found in a project's repository: its short and canonical names and
/// its links. Branches, tags, commits and other named references each have their own kind.
/// </summary>
public abstract class ValidatedGitReferenceResource : IResource
{
    protected ValidatedGitReferenceResource(string shortName, string canonicalName)
    {
        Name = shortName;
        CanonicalName = canonicalName;
    }

    public string Id => CanonicalName;

    public string Name { get; set; }

    public string CanonicalName { get; set; }

    public LinkCollection Links { get; set; } = new();
}
