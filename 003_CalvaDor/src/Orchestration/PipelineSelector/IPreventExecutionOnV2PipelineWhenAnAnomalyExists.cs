/*
 * Reports asynchronously whether an anomaly has been detected for a server task that should keep
 * it off the V2 pipeline.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector;

public interface IPreventExecutionOnV2PipelineWhenAnAnomalyExists
{
    Task<bool> HasDetectedAnomalyFor(ServerTask serverTask, CancellationToken cancellationToken);
}
