/*
 * Creates a task log for a planned step from its log context's correlation id, which resolves any
 * deferred id.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.ExecutionsV2.Planning;

public static class PlannedStepExtensionMethods
{
    public static ITaskLog GetTaskLog(this ITaskLogFactory taskLogFactory, PlannedStep step)
    {
        return taskLogFactory.Create(step.LogContext.CorrelationId);
    }
}
