namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// One finding of a version control settings test: whether it is a notice or an error, and its
/// text.
/// </summary>
public class GitSettingsTestMessage
{
    public GitSettingsTestMessage(MessageCategory category, string message)
    {
        Category = category;
        Message = message;
    }

    public MessageCategory Category { get; set; }

    public string Message { get; set; }
}
