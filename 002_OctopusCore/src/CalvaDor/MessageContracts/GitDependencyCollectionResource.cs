namespace CalvaDor.MessageContracts;

/// <summary>
/// The Git repositories an action or step template uses, as the API carries them; the primary one
/// has an empty name.
/// </summary>
public class GitDependencyCollectionResource : List<GitDependencyResource>
{
    public GitDependencyCollectionResource()
    {
    }

    public GitDependencyCollectionResource(IEnumerable<GitDependencyResource> gitDependencies) : base(gitDependencies)
    {
    }
}
