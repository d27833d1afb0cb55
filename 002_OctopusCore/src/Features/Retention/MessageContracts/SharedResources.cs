/*
 * Resources that describe a space's default retention policies. The abstract base holds space, id
 * and name and makes each subclass report a RetentionType. Four subclasses fix that type with a
 * property initialiser and add the fields for their kind. The lifecycle release and lifecycle
 * tentacle resources receive every field through their primary constructors. The machine package
 * cache and runbook resources receive only a string strategy and leave their quantities and units
 * null until a caller sets them.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Retention.MessageContracts;

public class SpaceDefaultLifecycleReleaseRetentionPolicyResource(SpaceId spaceId, string retentionPolicyId, string name, CalvaDor.MessageContracts.RetentionPeriodStrategy strategy, int? quantityToKeep, LifecycleReleaseRetentionUnit? unit)
    : SpaceDefaultRetentionPolicyResource(spaceId, retentionPolicyId, name)
{
    /// <summary>
    /// The initialiser runs at construction, so every instance reports LifecycleRelease unless a
    /// subclass changes it through the protected setter.
    /// </summary>
    public override RetentionTypeResource RetentionType { get; protected set; } = RetentionTypeResource.LifecycleRelease;

    /// <summary>
    /// Uses the message-contract RetentionPeriodStrategy type, unlike the string strategies of the
    /// package cache and runbook resources.
    /// </summary>
    public CalvaDor.MessageContracts.RetentionPeriodStrategy Strategy { get; set; } = strategy;
    public int? QuantityToKeep { get; set; } = quantityToKeep;
    public LifecycleReleaseRetentionUnit? Unit { get; set; } = unit;
}

public class SpaceDefaultLifecycleTentacleRetentionPolicyResource(SpaceId spaceId, string retentionPolicyId, string name, CalvaDor.MessageContracts.RetentionPeriodStrategy strategy, int? quantityToKeep, LifecycleTentacleRetentionUnit? unit)
    : SpaceDefaultRetentionPolicyResource(spaceId, retentionPolicyId, name)
{
    /// <summary>
    /// Fixed to LifecycleTentacle for each new instance.
    /// </summary>
    public override RetentionTypeResource RetentionType { get; protected set; } = RetentionTypeResource.LifecycleTentacle;

    public CalvaDor.MessageContracts.RetentionPeriodStrategy Strategy { get; set; } = strategy;
    public int? QuantityToKeep { get; set; } = quantityToKeep;
    public LifecycleTentacleRetentionUnit? Unit { get; set; } = unit;
}

/// <summary>
/// The constructor sets only Strategy; the package and version quantities and units stay null until
/// assigned.
/// </summary>
public class SpaceDefaultMachinePackageCacheRetentionPolicyResource(SpaceId spaceId, string retentionPolicyId, string name, string strategy)
    : SpaceDefaultRetentionPolicyResource(spaceId, retentionPolicyId, name)
{
    public override RetentionTypeResource RetentionType { get; protected set; } = RetentionTypeResource.MachinePackageCache;

    public string Strategy { get; set; } = strategy;

    public int? QuantityOfPackagesToKeep { get; set; }

    public DefaultMachinePackageCacheRetentionUnit? PackageUnit { get; set; }

    public int? QuantityOfVersionsToKeep { get; set; }
    public DefaultMachinePackageCacheRetentionUnit? VersionUnit { get; set; }
}

public abstract class SpaceDefaultRetentionPolicyResource
{
    /// <summary>
    /// Abstract, so each concrete resource must supply its own type.
    /// </summary>
    public abstract RetentionTypeResource RetentionType { get; protected set; }

    protected SpaceDefaultRetentionPolicyResource(
        SpaceId spaceId,
        string retentionPolicyId,
        string name)
    {
        SpaceId = spaceId;
        Id = retentionPolicyId;
        Name = name;
    }

    /// <summary>
    /// Protected setters mean that after construction only subclasses can change space, id or name.
    /// </summary>
    public SpaceId SpaceId { get; protected set; }
    public string Id { get; protected set; }
    public string Name { get; protected set; }
}

/// <summary>
/// Quantity and unit are not constructor parameters, so they start as null.
/// </summary>
public class SpaceDefaultRunbookRetentionPolicyResource(SpaceId spaceId, string retentionPolicyId, string name, string strategy)
    : SpaceDefaultRetentionPolicyResource(spaceId, retentionPolicyId, name)
{
    public override RetentionTypeResource RetentionType { get; protected set; } = RetentionTypeResource.RunbookRetention;

    public string Strategy { get; set; } = strategy;
    public int? QuantityToKeep { get; set; }
    public string? Unit { get; set; }
}
