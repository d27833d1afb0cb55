namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// A Git reference as the API carries it: the ref by name and, once resolved, its commit.
/// </summary>
public class GitReferenceResource
{
    public string? GitRef { get; set; }

    public string? GitCommit { get; set; }
}
