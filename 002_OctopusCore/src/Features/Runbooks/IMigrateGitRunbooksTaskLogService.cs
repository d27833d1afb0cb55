/*
 * Declares three synchronous task log calls; FinishRunbookBlock takes no runbook name.
 */
namespace Octopus.Core.Features.Runbooks;

public interface IMigrateGitRunbooksTaskLogService
{
    void AddRunbookBlock(string runbookName);
    void AddLogMessage(string message);
    void FinishRunbookBlock();
}
