/*
 * Picks the concrete parameter value class for a process template usage from its Type
 * discriminator. It works through InheritedClassConverter with a four-entry table and
 * ProcessTemplateUsageParameterValueResource as the default.
 */
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.JsonConverters;
using Octopus.TinyTypes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Octopus.Core.Serialization.Json;

public class ProcessTemplateUsageParameterValueResourceConverter : InheritedClassConverter<BaseProcessTemplateUsageParameterValueResource, ProcessTemplateUsageParameterValueType?>
{
    /// <summary>
    /// String and Project both map to the same plain value class, so they differ only in their Type
    /// value. Sensitive and Package each have their own class.
    /// </summary>
    static readonly IDictionary<ProcessTemplateUsageParameterValueType, Type> TypeMappings = new Dictionary<ProcessTemplateUsageParameterValueType, Type>
    {
        { ProcessTemplateUsageParameterValueType.String, typeof(ProcessTemplateUsageParameterValueResource) },
        { ProcessTemplateUsageParameterValueType.Sensitive, typeof(ProcessTemplateUsageSensitiveParameterValueResource) },
        { ProcessTemplateUsageParameterValueType.Project, typeof(ProcessTemplateUsageParameterValueResource) },
        { ProcessTemplateUsageParameterValueType.Package, typeof(ProcessTemplateUsagePackageParameterValueResource) }
    };

    /// <summary>
    /// The default is the same class used for String and Project values.
    /// </summary>
    static readonly Type defaultType = typeof(ProcessTemplateUsageParameterValueResource);
    protected override Type DefaultType { get; } = defaultType;

    protected override IDictionary<ProcessTemplateUsageParameterValueType, Type> DerivedTypeMappings => TypeMappings;
    protected override string TypeDesignatingPropertyName => nameof(BaseProcessTemplateUsageParameterValueResource.Type);

    protected override TypeInfo GetTypeInfoFromDerivedType(string derivedType)
    {
        // The raw string is wrapped as the value-type tiny type before the lookup. A value with no
        // entry throws with the string in the message, and is not sent to the default type.
        if (!DerivedTypeMappings.TryGetValue(TinyType<string>.Create<ProcessTemplateUsageParameterValueType>(derivedType), out var type))
            throw new Exception($"The given ProcessTemplateUsageParameterValueType value \'{derivedType}\' is not valid.");

        return type.GetTypeInfo();
    }
}
