using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// What the test found: a success notice, or the errors that stand in the way.
/// </summary>
[MessageContract]
public class TestGitSettingsResponse
{
    protected TestGitSettingsResponse()
    {
    }

    public TestGitSettingsResponse(List<GitSettingsTestMessage> messages)
    {
        Messages = messages;
    }

    [Required]
    public List<GitSettingsTestMessage> Messages { get; set; } = default!;
}
