/*
 * Runbook runs are processed only when StateObject is non-null. A run without a state object is
 * skipped and left unchanged by this action.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class RunbookRunMasterKeyAction : AbstractMasterKeyAction<RunbookRun, string>
{
    public RunbookRunMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override bool ShouldHandle(RunbookRun run)
    {
        return run.StateObject is not null;
    }
}
