/*
 * Checks whether the data an anomaly detector needs exists for a server task, so a caller can tell
 * whether detection can run.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCompleted;

public interface IAnomalyDetectorDataAvailableVerifier
{
    Task<bool> DoesDataExistsForTheAnomalyDetectorToRun(ServerTaskId serverTaskId, CancellationToken cancellationToken);
}
