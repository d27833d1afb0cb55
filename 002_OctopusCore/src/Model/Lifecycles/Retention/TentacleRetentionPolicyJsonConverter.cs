/*
 * Tells the inherited-class converter how to deserialize TentacleRetentionPolicy. It maps each
 * discriminator value to a concrete class and names "Type" as the property to read.
 */
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Lifecycles.Retention;

public class TentacleRetentionPolicyJsonConverter : InheritedClassConverter<TentacleRetentionPolicy, TentacleRetentionPolicyType>
{
    /// <summary>
    /// Covers the Count, Default and Forever kinds; a further kind must be added here too.
    /// </summary>
    private static readonly IDictionary<TentacleRetentionPolicyType, Type> TentacleRetentionPolicyMappings = new Dictionary<TentacleRetentionPolicyType, Type>
    {
        { TentacleRetentionPolicyType.Count, typeof(CountBasedTentacleRetentionPolicy) },
        { TentacleRetentionPolicyType.Default, typeof(DefaultTentacleRetentionPolicy) },
        { TentacleRetentionPolicyType.Forever, typeof(ForeverTentacleRetentionPolicy) }
    };

    protected override IDictionary<TentacleRetentionPolicyType, Type> DerivedTypeMappings => TentacleRetentionPolicyMappings;

    /// <summary>
    /// Same name as the abstract Type property on TentacleRetentionPolicy.
    /// </summary>
    protected override string TypeDesignatingPropertyName => "Type";
}
