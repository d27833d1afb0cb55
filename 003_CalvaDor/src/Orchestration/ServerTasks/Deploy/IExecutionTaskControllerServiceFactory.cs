/*
 * Builds an execution task controller service scoped to a set of tenant tags.
 */
using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IExecutionTaskControllerServiceFactory
{
    IExecutionTaskControllerService Create(IReadOnlyCollection<TenantTag> tags);
}
