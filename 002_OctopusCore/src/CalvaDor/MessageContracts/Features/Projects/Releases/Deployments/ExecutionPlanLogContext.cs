using System;
using System.Collections.Generic;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Where each planned step of an execution writes in the task log.
/// </summary>
public class ExecutionPlanLogContext
{
    public ExecutionPlanLogContext(StepLogContext[] steps)
    {
        Steps = steps ?? Array.Empty<StepLogContext>();
    }

    public IReadOnlyList<StepLogContext> Steps { get; }
}
