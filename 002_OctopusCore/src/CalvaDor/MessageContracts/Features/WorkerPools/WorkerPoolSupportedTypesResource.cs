namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// The worker pool types a space can create now: static pools always, dynamic pools while
/// dynamic workers are enabled.
/// </summary>
[MessageContract]
public class WorkerPoolSupportedTypesResource
{
    public WorkerPoolType[] SupportedPoolTypes { get; set; } = [];
}
