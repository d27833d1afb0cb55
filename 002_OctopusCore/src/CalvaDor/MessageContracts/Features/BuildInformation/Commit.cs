namespace CalvaDor.MessageContracts.Features.BuildInformation;

/// <summary>
/// A commit as the build server reports it: its id and its message.
/// </summary>
public class Commit
{
    public string Id { get; set; } = default!;

    public string? Comment { get; set; }
}
