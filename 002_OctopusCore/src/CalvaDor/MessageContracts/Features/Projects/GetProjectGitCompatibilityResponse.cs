namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// What stands in the way of converting the project (errors), and what the user should know before converting (notices); empty lists mean it can be converted.
/// </summary>
[MessageContract]
public class GetProjectGitCompatibilityResponse
{
    [Optional]
    public List<string> Errors { get; set; } = new();

    [Optional]
    public List<string> Notices { get; set; } = new();
}
