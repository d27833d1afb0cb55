/*
 * Answers asynchronously whether a given server task is compatible with the V2 pipeline.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector;

public interface IV2PipelineCompatibilityDetector
{
    Task<bool> IsCompatible(
        ServerTask serverTask,
        CancellationToken cancellationToken);
}
