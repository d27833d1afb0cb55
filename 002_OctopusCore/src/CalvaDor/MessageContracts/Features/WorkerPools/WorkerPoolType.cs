namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Tells the two kinds of worker pool apart; stored as the discriminator of the worker pool table.
/// </summary>
public enum WorkerPoolType
{
    StaticWorkerPool,
    DynamicWorkerPool
}
