using System;

namespace Octopus.Core.Serialization.ExportModel;

/// <summary>
/// Per-property options for the generated export model. The defaults export and import the property
/// under its own name.
/// </summary>
public class ExportablePropertyAttribute : Attribute
{
    /// <summary>
    /// The name of the generated property in the export model. If not set, will default to the name of the property.
    /// </summary>
    public string? ExportPropertyName { get; init; }

    /// <summary>
    /// If true, the property will not be part of the <see cref="IExportable{TEntity,TExportModel}.Import"/> function.
    /// </summary>
    public bool ExportOnly { get; init; } = false;

    /// <summary>
    /// if true, the property will be omitted from generated the export model and definitions.
    /// </summary>
    public bool Ignore { get; init; } = false;

    /// <summary>
    /// A property with this attribute must be a reference type.
    /// </summary>
    public Type? ConverterType { get; init; }
}
