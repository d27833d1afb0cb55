/*
 * Typed worker id built on a prefixed numeric string with the "Workers-" prefix, plus a
 * null-preserving string converter.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Workers.MessageContracts;

public class WorkerId : PrefixedNumericStringTinyType, IIdTinyType
{
    internal WorkerId(string value) : base(value, "Workers-")
    {
    }
}

public static class WorkerIdExtensionMethods
{
    /// <summary>
    /// Null in gives null out; any other string is wrapped as a WorkerId.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static WorkerId? ToWorkerId(this string? value)
    {
        return value == null ? null : new WorkerId(value);
    }
}
