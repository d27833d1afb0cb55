/*
 * Decides asynchronously, for each server task, whether it should run on the V2 executions
 * pipeline.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;

namespace CalvaDor.Orchestration.PipelineSelector;

public interface IExecutionsPipelineSelector
{
    Task<bool> ShouldUseExecutionsV2Pipeline(
        ServerTask serverTask,
        CancellationToken cancellationToken);
}
