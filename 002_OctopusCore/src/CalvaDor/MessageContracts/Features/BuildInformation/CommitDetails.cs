namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// A commit as the API shows it: its id, its message and, when the version control system is
/// known, a link to it.
/// </summary>
public class CommitDetails
{
    public string Id { get; set; } = default!;

    public string? LinkUrl { get; set; }

    public string? Comment { get; set; }
}
