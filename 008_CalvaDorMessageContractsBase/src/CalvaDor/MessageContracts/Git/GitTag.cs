namespace CalvaDor.MessageContracts.Git;

/// <summary>
/// A tag, by its name as given ("v1" or "refs/tags/v1").
/// </summary>
public class GitTag : GitNamedRef
{
    public GitTag(string value) : base(value)
    {
    }
}
