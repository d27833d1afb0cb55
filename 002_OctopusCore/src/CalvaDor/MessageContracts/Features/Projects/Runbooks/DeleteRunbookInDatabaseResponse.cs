namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Carries nothing: the runbook is gone.
/// </summary>
[MessageContract]
public class DeleteRunbookInDatabaseResponse
{
}
