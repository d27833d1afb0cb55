using System;

namespace Octopus.Core.Serialization.ExportModel;

/// <summary>
/// Indicates the export model is for the provided domain type.
/// </summary>
/// <param name="entityType">The entity the export model has been created for.</param>
public class IsExportModelForAttribute(Type entityType) : Attribute
{
    /// <summary>
    /// The domain type the export model has been created for.
    /// </summary>
    public Type EntityType { get; } = entityType;
}
