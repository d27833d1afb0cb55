namespace CalvaDor.MessageContracts.Features.IssueTrackers;

/// <summary>
/// One finding of a connectivity check: its category and its text.
/// </summary>
public class ConnectivityCheckMessage
{
    public ConnectivityCheckMessage(ConnectivityCheckMessageCategory category, string message)
    {
        Category = category;
        Message = message;
    }

    public ConnectivityCheckMessageCategory Category { get; }

    public string Message { get; }
}
