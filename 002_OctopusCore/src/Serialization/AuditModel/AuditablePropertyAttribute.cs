using System;

namespace Octopus.Core.Serialization.AuditModel;

/// <summary>
/// Per-property options for the generated audit model. The defaults audit the property under its
/// own name.
/// </summary>
public class AuditablePropertyAttribute : Attribute
{
    /// <summary>
    /// The name of the generated property in the audit model. If not set, will default to the name of the property.
    /// </summary>
    public string? AuditPropertyName { get; init; }

    /// <summary>
    /// if true, the property will be omitted from generated the audit model any AuditScript.
    /// </summary>
    public bool Ignore { get; init; } = false;

    /// <summary>
    /// A property with this attribute must be a reference type.
    /// </summary>
    public Type? ConverterType { get; init; }
}
