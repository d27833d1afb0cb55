/*
 * Maps any worker pool to its resource by picking the static or dynamic mapping from the pool's
 * runtime type.
 */
using System;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.WorkerPools.Mapping
{
    using DynamicWorkerPool = Octopus.Core.Model.WorkerPools.DynamicWorkerPool;
    static class WorkerPoolExtensionMethods
    {
        public static WorkerPoolResource ToWorkerPoolResource(this WorkerPool source)
        {
            // Only these two types are handled; any other WorkerPool subtype throws
            // InvalidOperationException.
            return source switch
            {
                StaticWorkerPool staticWorkerPool => staticWorkerPool.ToStaticWorkerPoolResource(),
                DynamicWorkerPool dynamicWorkerPool => dynamicWorkerPool.ToDynamicWorkerPoolResource(),
                _ => throw new InvalidOperationException("Cannot map WorkerPoolResource to unknown type")
            };
        }
    }
}
