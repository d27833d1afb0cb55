using System;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart;

/// <summary>
/// A block in the deployment's task log for a handler of a deployment event. Under the V2 pipeline
/// the task log need not be active in this process when the event is handled, so it is taken with
/// Create (which opens it when it is not active yet) rather than Get. Disposing flushes the block.
/// </summary>
public sealed class DeploymentCompletedTaskLogWorkaroundForV2PipelineContext : IDisposable
{
    DeploymentCompletedTaskLogWorkaroundForV2PipelineContext(ITaskLog taskLog)
    {
        TaskLog = taskLog;
    }

    public ITaskLog TaskLog { get; }

    public static DeploymentCompletedTaskLogWorkaroundForV2PipelineContext CreateInstance(ITaskLogFactory taskLogFactory, DeploymentEvent deploymentEvent, string blockName)
    {
        var deploymentTaskLog = taskLogFactory.Create(deploymentEvent.TaskLogCorrelationId);
        return new DeploymentCompletedTaskLogWorkaroundForV2PipelineContext(taskLogFactory.CreateBlock(deploymentTaskLog, blockName));
    }

    public void Dispose() => TaskLog.Flush();
}
