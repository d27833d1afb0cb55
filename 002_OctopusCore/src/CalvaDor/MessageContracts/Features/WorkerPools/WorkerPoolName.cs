using System.Diagnostics.CodeAnalysis;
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

public static class WorkerPoolNameExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static WorkerPoolName? ToWorkerPoolName(this string? value) => value == null ? null : new WorkerPoolName(value);
}
