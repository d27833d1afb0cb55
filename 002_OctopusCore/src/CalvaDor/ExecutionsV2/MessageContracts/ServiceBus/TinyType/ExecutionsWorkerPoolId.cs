using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

/// <summary>
/// The id of a worker pool as executions see it, compared without regard to case.
/// </summary>
public class ExecutionsWorkerPoolId : CaseInsensitiveStringTinyType
{
    public ExecutionsWorkerPoolId(string value) : base(value)
    {
    }
}

public static class ExecutionsWorkerPoolIdExtensionMethods
{
    public static ExecutionsWorkerPoolId ToExecutionsWorkerPoolId(this WorkerPoolId id) => new(id.Value);
}
