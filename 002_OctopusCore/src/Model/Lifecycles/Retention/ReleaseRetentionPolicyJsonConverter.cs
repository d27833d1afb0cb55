/*
 * Tells the inherited-class converter how to deserialize ReleaseRetentionPolicy. It maps each
 * discriminator value to its concrete class and names "Type" as the property that holds the
 * discriminator.
 */
using CalvaDor.Extensibility.JsonConverters;

namespace Octopus.Core.Model.Lifecycles.Retention;

public class ReleaseRetentionPolicyJsonConverter : InheritedClassConverter<ReleaseRetentionPolicy, ReleaseRetentionPolicyType>
{
    /// <summary>
    /// One entry for each of the three kinds; a new kind needs its own entry here.
    /// </summary>
    private static readonly IDictionary<ReleaseRetentionPolicyType, Type> ReleaseRetentionPolicyMappings = new Dictionary<ReleaseRetentionPolicyType, Type>
    {
        { ReleaseRetentionPolicyType.Count, typeof(CountBasedReleaseRetentionPolicy) },
        { ReleaseRetentionPolicyType.Default, typeof(DefaultReleaseRetentionPolicy) },
        { ReleaseRetentionPolicyType.Forever, typeof(ForeverReleaseRetentionPolicy) }
    };

    protected override IDictionary<ReleaseRetentionPolicyType, Type> DerivedTypeMappings => ReleaseRetentionPolicyMappings;

    /// <summary>
    /// Matches the abstract Type property's name on ReleaseRetentionPolicy.
    /// </summary>
    protected override string TypeDesignatingPropertyName => "Type";
}
