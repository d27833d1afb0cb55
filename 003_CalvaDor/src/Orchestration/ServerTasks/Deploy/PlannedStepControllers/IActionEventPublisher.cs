/*
 * Asynchronously publishes an event for one action of an execution plan, including whether it
 * failed.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public interface IActionEventPublisher
{
    Task Publish(ExecutionPlan plan, bool failed, PlannedAction action, ITaskLog taskLogRoot,
        CancellationToken cancellationToken);
}
