namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// The worker types a dynamic worker pool may be given, as the dynamic worker service lists them.
/// </summary>
public class WorkerPoolDynamicWorkerTypesResource
{
    public DynamicWorkerType[] WorkerTypes { get; set; } = [];
}
