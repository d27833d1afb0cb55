namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Where a snapshot or release taken from a project kept in Git came from: the Git reference, the
/// commit of the process, and the commit its variables were read at when that differs.
/// </summary>
public class SnapshotGitReferenceResource
{
    public string GitRef { get; set; } = default!;

    public string? GitCommit { get; set; }

    public string? VariablesGitCommit { get; set; }
}
