/*
 * Master key action for machines, keyed by string ids. It adds no overrides and relies entirely on
 * AbstractMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class MachineMasterKeyAction : AbstractMasterKeyAction<Machine, string>
{
    public MachineMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) :
        base(transactionProvider, eventStore, logger)
    {
    }
}
