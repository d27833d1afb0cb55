using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Holds a worker pool name as a string, compared without regard to case.
/// </summary>
public class WorkerPoolName : CaseInsensitiveStringTinyType
{
    public WorkerPoolName(string value) : base(value)
    {
    }
}
