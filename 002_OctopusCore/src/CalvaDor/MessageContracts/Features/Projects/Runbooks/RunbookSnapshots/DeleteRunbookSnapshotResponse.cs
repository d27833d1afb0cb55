namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

/// <summary>
/// Confirms the runbook snapshot was deleted; it carries nothing.
/// </summary>
[MessageContract]
public class DeleteRunbookSnapshotResponse
{
    public DeleteRunbookSnapshotResponse()
    {
    }
}
