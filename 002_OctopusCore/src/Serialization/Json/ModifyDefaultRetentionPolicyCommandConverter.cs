/*
 * Picks the concrete retention command class from its RetentionType. There are four mappings, and
 * unlike the feed converters no DefaultType is overridden here.
 */
using Octopus.Core.Features.Retention.MessageContracts;
using Octopus.Core.Model.Retention;
using CalvaDor.Extensibility.JsonConverters;
using Octopus.TinyTypes;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Octopus.Core.Serialization.Json;

public class ModifyDefaultRetentionPolicyCommandConverter : InheritedClassConverter<ModifyDefaultRetentionPolicyCommand, RetentionType>
{
    /// <summary>
    /// Each retention type maps to its own command class. A value missing from this table cannot be
    /// deserialized.
    /// </summary>
    static readonly IDictionary<RetentionType, Type> RetentionTypeMappings = new Dictionary<RetentionType, Type>
    {
        { RetentionType.MachinePackageCache, typeof(ModifyDefaultMachinePackageCacheCommand) },
        { RetentionType.RunbookRetention, typeof(ModifyDefaultRunbookRetentionPolicyCommand) },
        { RetentionType.LifecycleRelease, typeof(ModifyDefaultLifecycleReleaseRetentionPolicyCommand) },
        { RetentionType.LifecycleTentacle, typeof(ModifyDefaultLifecycleTentacleRetentionPolicyCommand) }
    };

    protected override IDictionary<RetentionType, Type> DerivedTypeMappings => RetentionTypeMappings;
    protected override string TypeDesignatingPropertyName => nameof(ModifyDefaultRetentionPolicyCommand.RetentionType);

    protected override TypeInfo GetTypeInfoFromDerivedType(string derivedType)
    {
        // The raw discriminator string is wrapped as a RetentionType tiny type before the lookup,
        // so matching relies on RetentionType equality. A string that wraps to no key throws an
        // exception that quotes the raw value.
        if (!DerivedTypeMappings.TryGetValue(TinyType<string>.Create<RetentionType>(derivedType), out var type))
            throw new Exception($"The given RetentionType value \'{derivedType}\' is not valid.");

        return type.GetTypeInfo();
    }
}
