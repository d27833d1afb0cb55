namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Whether a runbook's retention counts runs or days.
/// </summary>
public enum RunbookRetentionUnit
{
    Items,
    Days
}
