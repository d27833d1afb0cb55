/*
 * A master key action for variable sets. Through ShouldHandle it selects only sets that contain at
 * least one sensitive variable; sets with none, including empty ones, are skipped.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Variables;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class VariableSetMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger)
    : AbstractMasterKeyAction<VariableSet, VariableSetIdentifier>(transactionProvider, eventStore, logger)
{
    protected override bool ShouldHandle(VariableSet set)
    {
        return set.Variables.Any(v => v.IsSensitive);
    }
}
