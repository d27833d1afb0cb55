namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The pull request link, or no link when the host is not supported or none was found.
/// </summary>
[MessageContract]
public class GetPullRequestLinkResponse
{
    [Optional]
    public string? Link { get; set; }
}
