using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.WorkerPools;

/// <summary>
/// Holds either the id or the name of a worker pool as a string, compared without regard to case.
/// </summary>
public class WorkerPoolIdOrName : CaseInsensitiveStringTinyType, IIdOrNameTinyType
{
    public WorkerPoolIdOrName(string value) : base(value)
    {
    }
}

public static class WorkerPoolIdOrNameExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static WorkerPoolIdOrName? ToWorkerPoolIdOrName(this string? value) => value == null ? null : new WorkerPoolIdOrName(value);

    [return: NotNullIfNotNull(nameof(value))]
    public static WorkerPoolIdOrName? ToWorkerPoolIdOrName(this WorkerPoolId? value) => value == null ? null : new WorkerPoolIdOrName(value.Value);
}
