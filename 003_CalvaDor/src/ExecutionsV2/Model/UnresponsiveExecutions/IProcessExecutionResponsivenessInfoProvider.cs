/*
 * Asynchronously fetches responsiveness information for a process execution by its id; the result
 * may be null.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public interface IProcessExecutionResponsivenessInfoProvider
{
    Task<ProcessExecutionResponsivenessInfo?> GetInfoOrNull(ProcessExecutionId processExecutionId, CancellationToken cancellationToken);
}
