namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Confirms the runbook run was deleted; it carries nothing.
/// </summary>
[MessageContract]
public class DeleteRunbookRunByProjectResponse
{
    public DeleteRunbookRunByProjectResponse()
    {
    }
}
