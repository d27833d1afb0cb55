/*
 * Holds how long an environment lives before it is deprovisioned automatically, as whole days plus
 * extra hours. The public constructor enforces the ranges. The protected constructor and setters
 * let JSON deserialization and subclasses fill the values without those checks. Two rules are
 * equal when their days and hours match, and hashing uses the same two values. An extension method
 * copies the values into a resource object.
 */
using Newtonsoft.Json;
using Octopus.Core.Features.Environments;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Environments;

[GenerateIEquatable]
public partial class AutomaticDeprovisioningRule : IDeepCloneable<AutomaticDeprovisioningRule>, IEquatable<AutomaticDeprovisioningRule>
{
    /// <summary>
    /// Used by Json.NET to build an instance and then set the properties, so the range checks below
    /// do not run on this path.
    /// </summary>
    [JsonConstructor]
    protected AutomaticDeprovisioningRule()
    {
    }

    public AutomaticDeprovisioningRule(int expiryDays, int expiryHours)
    {
        if (expiryDays < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expiryDays));
        }

        // Hours hold only the part of a day, so a span of 30 hours must be given as (1, 6).
        if (expiryHours < 0 || expiryHours > 23)
        {
            throw new ArgumentOutOfRangeException(nameof(expiryHours));
        }

        ExpiryDays = expiryDays;
        ExpiryHours = expiryHours;
    }

    [JsonIgnore]
    public bool ShouldNotExpire => ExpiryDays + ExpiryHours == 0;

    public int ExpiryDays { get; protected set; }
    public int ExpiryHours { get; protected set; }
    /// <summary>
    /// Builds a new seven-day, zero-hour rule each time it is read.
    /// </summary>
    public static AutomaticDeprovisioningRule Default => new(7, 0);

    public AutomaticDeprovisioningRule DeepClone()
    {
        // Returns this same instance rather than a copy, so the "clone" and the original are one
        // object.
        return this;
    }

    public virtual bool Equals(AutomaticDeprovisioningRule? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;

        if (ExpiryDays != other.ExpiryDays) return false;
        if (ExpiryHours != other.ExpiryHours) return false;
        return true;
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as AutomaticDeprovisioningRule);
    }

    /// <summary>
    /// Combines the same two values that Equals compares, so rules that are equal also hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        hashCode.Add(ExpiryDays);
        hashCode.Add(ExpiryHours);
        return hashCode.ToHashCode();
    }
}

public static class AutomaticDeprovisioningRuleResourceExtensionMethods
{
    public static AutomaticDeprovisioningRuleResource ToAutomaticDeprovisioningRuleResource(this AutomaticDeprovisioningRule entity)
        => new AutomaticDeprovisioningRuleResource
        {
            ExpiryDays = entity.ExpiryDays,
            ExpiryHours = entity.ExpiryHours
        };
}
