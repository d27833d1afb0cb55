/*
 * Picks the concrete process element class, either a deployment step or a process template usage,
 * from the Type property. InheritedClassConverter does the work, and the default is
 * DeploymentStepResource.
 */
using Octopus.Core.Features.Projects.MessageContracts;
using CalvaDor.Extensibility.JsonConverters;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Octopus.Core.Serialization.Json;

public class ProcessElementResourceConverter : InheritedClassConverter<ProcessElementResource, ProcessElementType?>
{
    /// <summary>
    /// Keys are non-nullable ProcessElementType even though the converter's discriminator type is
    /// nullable.
    /// </summary>
    static readonly IDictionary<ProcessElementType, Type> ProcessElementTypeMappings = new Dictionary<ProcessElementType, Type>
    {
        { ProcessElementType.Step, typeof(DeploymentStepResource) },
        { ProcessElementType.ProcessTemplateUsage, typeof(ProcessTemplateUsageResource) }
    };

    static readonly Type defaultType = typeof(DeploymentStepResource);
    protected override Type DefaultType { get; } = defaultType;

    protected override IDictionary<ProcessElementType, Type> DerivedTypeMappings => ProcessElementTypeMappings;
    protected override string TypeDesignatingPropertyName => nameof(ProcessElementResource.Type);

    protected override TypeInfo GetTypeInfoFromDerivedType(string derivedType)
    {
        // The string is wrapped as a ProcessElementType for the lookup. An unrecognised value
        // throws and quotes the raw string.
        if (!DerivedTypeMappings.TryGetValue(TinyType<string>.Create<ProcessElementType>(derivedType), out var type))
            throw new Exception($"The given ProcessElementType value \'{derivedType}\' is not valid.");

        return type.GetTypeInfo();
    }
}
