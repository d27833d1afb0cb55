/*
 * Defines a worker pool that holds manually added workers. Each constructor sets WorkerPoolType to
 * StaticWorkerPool, which the EF discriminator uses to materialise this type. CanAddWorkers keeps
 * the base value of true.
 */
using System.ComponentModel;
using Newtonsoft.Json;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.WorkerPools;

[DisplayName("WorkerPool")]
public class StaticWorkerPool : WorkerPool
{
    [JsonConstructor]
    protected StaticWorkerPool()
        : base()
    {
        WorkerPoolType = WorkerPoolType.StaticWorkerPool;
    }

    /// <summary>
    /// Delegates with a null description, so the pool is neither default nor reordered.
    /// </summary>
    public StaticWorkerPool(string id, SpaceId spaceId, string name, string slug)
        : this(id, spaceId, name, slug, null)
    {
    }

    public StaticWorkerPool(string id, SpaceId spaceId, string name, string slug, string description, bool isDefault = false, int sortOrder = 0)
        : base(id, spaceId, name, slug, description, isDefault, sortOrder)
    {
        WorkerPoolType = WorkerPoolType.StaticWorkerPool;
    }
}
