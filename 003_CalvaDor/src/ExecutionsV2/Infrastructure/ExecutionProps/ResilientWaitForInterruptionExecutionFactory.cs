/*
 * Returns a new event-based wait-for-interruption execution on each call, each tagged with a
 * freshly generated Guid.
 */
using System;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class ResilientWaitForInterruptionExecutionFactory : IWaitForInterruptionExecutionFactory
    {
        public BaseWaitForInterruptionExecution Create()
        {
            return new EventBasedWaitForInterruptionExecution(Guid.NewGuid());
        }
    }
}
