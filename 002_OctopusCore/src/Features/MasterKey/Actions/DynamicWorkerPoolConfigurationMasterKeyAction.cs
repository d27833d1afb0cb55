/*
 * Master key action for the single dynamic worker pool configuration record. The record is found
 * through the store's SingletonId, and the work goes through AbstractConfigurationMasterKeyAction.
 */
using System.Linq.Expressions;
using Octopus.Core.DynamicWorkerPool;
using Octopus.Core.Model.Events;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class DynamicWorkerPoolConfigurationMasterKeyAction : AbstractConfigurationMasterKeyAction<DynamicWorkerPoolConfiguration>
{
    public DynamicWorkerPoolConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    protected override string SingletonId => DynamicWorkerPoolConfigurationStore.SingletonId;

    protected override bool ShouldHandle(DynamicWorkerPoolConfiguration workerPool)
    {
        // A missing leaser API key, or a value that is null, empty or whitespace, gives false.
        return !string.IsNullOrWhiteSpace(workerPool.LeaserApiKey?.Value);
    }
}
