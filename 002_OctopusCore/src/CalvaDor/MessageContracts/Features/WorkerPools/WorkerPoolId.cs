using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Holds the id of a worker pool as a string, compared without regard to case.
/// </summary>
public class WorkerPoolId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public WorkerPoolId(string value) : base(value)
    {
    }
}

public static class WorkerPoolIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static WorkerPoolId? ToWorkerPoolId(this string? value) => value == null ? null : new WorkerPoolId(value);
}
