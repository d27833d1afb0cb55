namespace CalvaDor.MessageContracts.Features.IssueTrackers;

/// <summary>
/// How a connectivity check message reads: a success, a warning or an error.
/// </summary>
public enum ConnectivityCheckMessageCategory
{
    Success,
    Warning,
    Error
}
