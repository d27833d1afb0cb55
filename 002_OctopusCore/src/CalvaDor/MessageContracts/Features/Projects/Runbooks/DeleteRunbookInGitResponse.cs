namespace CalvaDor.MessageContracts.Features.Projects.Runbooks;

/// <summary>
/// Carries nothing: the runbook is gone from the branch.
/// </summary>
[MessageContract]
public class DeleteRunbookInGitResponse
{
}
