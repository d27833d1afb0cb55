using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Holds the id of a modelling execution as a string, compared without regard to case.
/// </summary>
public class ModellingExecutionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public ModellingExecutionId(string value) : base(value)
    {
    }
}

public static class ModellingExecutionIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ModellingExecutionId? ToModellingExecutionId(this string? value) => value == null ? null : new ModellingExecutionId(value);
}
