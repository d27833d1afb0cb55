using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a external server task as a string, compared without regard to case.
/// </summary>
public class ExternalServerTaskId : CaseInsensitiveStringTinyType, IIdTinyType
{
    /// <summary>
    /// A new id, in the string form of a uniqueidentifier (as ToExternalServerTaskId(Guid) gives).
    /// </summary>
    public ExternalServerTaskId() : this(Guid.NewGuid().ToString())
    {
    }

    public ExternalServerTaskId(string value) : base(value)
    {
    }
}

public static class ExternalServerTaskIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static ExternalServerTaskId? ToExternalServerTaskId(this string? value) => value == null ? null : new ExternalServerTaskId(value);

    /// <summary>
    /// The id as stored in a uniqueidentifier column, kept as its string form.
    /// </summary>
    public static ExternalServerTaskId ToExternalServerTaskId(this Guid value) => new(value.ToString());
}
