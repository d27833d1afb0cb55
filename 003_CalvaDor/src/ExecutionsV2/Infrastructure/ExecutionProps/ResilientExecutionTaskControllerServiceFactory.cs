/*
 * Each Create call wraps the given tenant tags in a new resilient execution task controller
 * service, passing the collection straight to its constructor.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class ResilientExecutionTaskControllerServiceFactory : IExecutionTaskControllerServiceFactory
    {
        public IExecutionTaskControllerService Create(IReadOnlyCollection<TenantTag> tags)
        {
            return new ResilientExecutionTaskControllerService(tags);
        }
    }
}
