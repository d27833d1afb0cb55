/*
 * Defines a worker pool whose workers are created from a worker type rather than added by hand.
 * Every constructor sets WorkerPoolType to DynamicWorkerPool, and the EF configuration uses that
 * value as the discriminator, so the type is stored correctly. Name and slug validation come from
 * the WorkerPool constructor.
 */
using System.ComponentModel;
using Newtonsoft.Json;

namespace Octopus.Core.Model.WorkerPools;

using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Variables;
using Octopus.Variables.Special;

/// <summary>
/// A pool that will generate its own workers on demand using a worker type (think docker image).
/// </summary>
[DisplayName("DynamicWorkerPool")]
public class DynamicWorkerPool : WorkerPool, ISupportDynamicWorkers
{
    /// <summary>
    /// Parameterless path for JSON deserialization; it still sets the discriminator value.
    /// </summary>
    [JsonConstructor]
    protected DynamicWorkerPool()
        : base()
    {
        WorkerPoolType = WorkerPoolType.DynamicWorkerPool;
    }

    /// <summary>
    /// Delegates with a null description and the defaults for isDefault and sortOrder.
    /// </summary>
    public DynamicWorkerPool(string id, SpaceId spaceId, string name, string slug, string workerType)
        : this(id, spaceId, name, slug, null, workerType)
    {
    }

    public DynamicWorkerPool(string id, SpaceId spaceId, string name, string slug, string description, string workerType, bool isDefault = false, int sortOrder = 0)
        : base(id, spaceId, name, slug, description, isDefault, sortOrder)
    {
        WorkerType = workerType;
        WorkerPoolType = WorkerPoolType.DynamicWorkerPool;
    }

    /// <summary>
    /// Workers cannot be added manually to this pool; the value is not serialized to JSON.
    /// </summary>
    [JsonIgnore]
    public override bool CanAddWorkers => false;

    public string WorkerType { get; private set; }

    /// <summary>
    /// Accepts any string without validation.
    /// </summary>
    public void ChangeWorkerType(string newWorkerType)
    {
        WorkerType = newWorkerType;
    }

    /// <summary>
    /// Adds the worker type after the base pool ID and name variables.
    /// </summary>
    public override void ContributeVariables(VariableCollection variables)
    {
        base.ContributeVariables(variables);
        variables.Add(SpecialVariables.WorkerPool.DynamicWorkerPool.WorkerType, WorkerType);
    }
}
