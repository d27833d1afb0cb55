/*
 * Reads only the fields needed to judge whether a process execution is still responsive: its id,
 * last modified time, and completed and paused flags.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Extensions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Persistence;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

public record ProcessExecutionResponsivenessInfo(ProcessExecutionId ProcessExecutionId, Instant LastModified, bool IsCompleted, bool IsPaused);

public class ProcessExecutionResponsivenessInfoProvider(ExecutionsDbContext executionsDbContext) : IProcessExecutionResponsivenessInfoProvider
{
    /// <summary>
    /// Runs a read-only query with no tracking, projecting each matching row straight into the
    /// record, and returns null when no execution has the given id.
    /// </summary>
    public async Task<ProcessExecutionResponsivenessInfo?> GetInfoOrNull(ProcessExecutionId processExecutionId, CancellationToken cancellationToken)
    {
        return await executionsDbContext.ProcessExecutions
            .AsNoTracking()
            .Where(p => p.Id == processExecutionId)
            .Select(p => new ProcessExecutionResponsivenessInfo(
                p.Id, p.LastModified, p.IsCompleted, p.IsPaused))
            .FirstOrDefaultAsync(cancellationToken);
    }
}
