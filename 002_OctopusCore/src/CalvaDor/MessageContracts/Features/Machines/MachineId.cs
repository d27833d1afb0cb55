using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Machines;

/// <summary>
/// Holds the id of a machine as a string, compared without regard to case.
/// </summary>
public class MachineId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public MachineId(string value) : base(value)
    {
    }
}

public static class MachineIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static MachineId? ToMachineId(this string? value) => value == null ? null : new MachineId(value);
}
