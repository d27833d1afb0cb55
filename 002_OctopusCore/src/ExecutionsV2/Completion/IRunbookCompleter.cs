/*
 * Runbook counterpart of deployment completion. RaiseEvents takes the run, the timestamp, a
 * failure flag, the variables and the correlation id, while Cleanup takes the execution id as a
 * plain string.
 */
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;

namespace Octopus.Core.ExecutionsV2.Completion
{
    public interface IRunbookCompleter
    {
        Task RaiseEvents(
            Instant timestamp,
            RunbookRun execution,
            bool failureEncountered,
            VariableCollection variableCollection,
            CorrelationId serverTaskCorrelationId,
            CancellationToken cancellationToken);

        Task Cleanup(string executionId, CancellationToken cancellationToken);
    }
}
