/*
 * Maps between domain entities and their export models. Export calls the entity's own Export
 * through IExportable. Import goes the other way. It reads IsExportModelForAttribute on the
 * model's type to find the entity type, then invokes that type's public static Import by
 * reflection. GetExportModelType reads the second generic argument of IExportable<,>, and
 * GetEntityType reads the attribute. For Import to work, the model type must carry that attribute
 * and the entity must have a matching Import.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Octopus.Core.Serialization.ExportModel;

public static class ExportModelMapper
{
    /// <summary>
    /// nameof on the static abstract member yields "Import", so a rename there renames the lookup
    /// as well.
    /// </summary>
    const string ImportMethodName = nameof(IExportable<object, object>.Import);

    public static object Export(object entity)
    {
        ArgumentNullException.ThrowIfNull(entity, nameof(entity));

        if (entity is not IExportable exportable)
            throw new ArgumentException($"Object of type {entity.GetType()} does not implement {nameof(IExportable)}", nameof(entity));

        return exportable.Export();
    }

    public static object? Import(object exportModel)
    {
        ArgumentNullException.ThrowIfNull(exportModel, nameof(exportModel));

        var exportModelType = exportModel.GetType();
        var entityType = GetEntityType(exportModelType);

        if (entityType is null)
            throw new ArgumentException($"Object of type {exportModelType} does not have {nameof(IsExportModelForAttribute)}, cannot determine entity type", nameof(exportModel));

        if (!entityType.IsAssignableTo(typeof(IExportable)))
            throw new InvalidOperationException($"Object of type {exportModelType} maps to {entityType}, but that does not implement {nameof(IExportable)}");

        // The lookup needs a public static Import whose single parameter type is exactly the
        // model's runtime type.
        var importMethod = entityType.GetMethod(ImportMethodName, BindingFlags.Public | BindingFlags.Static, [exportModelType]);

        if (importMethod is null)
            throw new InvalidOperationException($"Internal Error: Type {entityType} implements {nameof(IExportable)} but does not provide {ImportMethodName}!");

        // A static method needs no target, hence null; the result is whatever Import returns.
        return importMethod.Invoke(null, [exportModel]);
    }

    public static Type? GetExportModelType(Type entityType)
    {
        if (!entityType.IsAssignableTo(typeof(IExportable)))
            return null;

        var exportableInterface = entityType.GetInterfaces()
            .FirstOrDefault(i => i.IsConstructedGenericType && i.GetGenericTypeDefinition() == typeof(IExportable<,>));

        if (exportableInterface is null)
            throw new InvalidOperationException($"Internal Error: Type {entityType} implements {nameof(IExportable)} but not the generic version");

        // Index 1 is the export model, so IExportable<Project, ProjectExport> yields
        // ProjectExport.
        return exportableInterface.GenericTypeArguments[1];
    }

    /// <summary>
    /// Null when the type has no IsExportModelForAttribute.
    /// </summary>
    public static Type? GetEntityType(Type exportModelType)
        => exportModelType.GetCustomAttribute<IsExportModelForAttribute>()?.EntityType;
}
