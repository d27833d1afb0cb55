/*
 * Always returns the one IExecutionTaskControllerService given at construction. The tenant tags
 * passed to Create are ignored, so every caller shares that instance.
 */
using System.Collections.Generic;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class NonResilientExecutionTaskControllerServiceFactory : IExecutionTaskControllerServiceFactory
{
    private readonly IExecutionTaskControllerService executionTaskControllerService;

    public NonResilientExecutionTaskControllerServiceFactory(IExecutionTaskControllerService executionTaskControllerService)
    {
        this.executionTaskControllerService = executionTaskControllerService;
    }

    public IExecutionTaskControllerService Create(IReadOnlyCollection<TenantTag> tags)
    {
        return executionTaskControllerService;
    }
}
