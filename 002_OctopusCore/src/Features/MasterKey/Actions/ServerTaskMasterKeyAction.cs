using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions;

public class ServerTaskMasterKeyAction : AbstractMasterKeyAction<ServerTask, string>
{
    public ServerTaskMasterKeyAction(IMasterKeyTransactionProvider transactionProvider, IRawEventStore eventStore, ILogger logger) : base(transactionProvider, eventStore, logger)
    {
    }

    /// <summary>
    /// A task is handled when any property value is sensitive; a null property value is skipped.
    /// </summary>
    protected override bool ShouldHandle(ServerTask task)
    {
        return task.Properties.Any(p => p.Value != null && p.Value.IsSensitive);
    }
}
