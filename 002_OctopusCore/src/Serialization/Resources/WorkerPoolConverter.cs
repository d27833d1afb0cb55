/*
 * Maps the two worker pool types, static and dynamic, to their concrete resource classes for the
 * shared inherited-class converter, which reads the discriminator from the "WorkerPoolType"
 * property.
 */
using Octopus.Core.Features.Machines.Endpoints;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace Octopus.Core.Serialization.Resources;

public class WorkerPoolConverter : InheritedClassConverter<WorkerPoolResource, WorkerPoolType>
{
    static readonly IDictionary<WorkerPoolType, Type> WorkerPoolTypeMappings = new Dictionary<WorkerPoolType, Type>
    {
        {WorkerPoolType.StaticWorkerPool, typeof(StaticWorkerPoolResource)},
        {WorkerPoolType.DynamicWorkerPool, typeof(DynamicWorkerPoolResource)}
    };

    protected override IDictionary<WorkerPoolType, Type> DerivedTypeMappings => WorkerPoolTypeMappings;
    protected override string TypeDesignatingPropertyName => "WorkerPoolType";
}
