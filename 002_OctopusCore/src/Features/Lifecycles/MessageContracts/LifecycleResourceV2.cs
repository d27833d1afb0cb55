/*
 * Models version-two lifecycle resources as an abstract base holding identity, description and
 * retention policies, plus two concrete kinds. Each concrete constructor fixes Type through the
 * protected setter. The progression kind starts with an empty phase list. The
 * ephemeral-environment kind records the parent environment it hangs from.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts;

public abstract class LifecycleResourceBaseV2
{
    protected LifecycleResourceBaseV2(
        LifecycleId id,
        SpaceId spaceId,
        string slug,
        string name)
    {
        SpaceId = spaceId;
        Id = id;
        Slug = slug;
        Name = name;
    }

    public LifecycleId Id { get; set; }
    /// <summary>
    /// Only subclasses can set this, and each concrete class here assigns its own kind in its
    /// constructor.
    /// </summary>
    public LifecycleType Type { get; protected set; }
    public string Slug { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public RetentionPeriod ReleaseRetentionPolicy { get; set; }
    public RetentionPeriod TentacleRetentionPolicy { get; set; }
    public SpaceId SpaceId { get; set; }
}
public class LifecycleResourceV2 : LifecycleResourceBaseV2
{
    public LifecycleResourceV2(
        LifecycleId id,
        SpaceId spaceId,
        string slug,
        string name) : base(id, spaceId, slug, name)
    {
        Type = LifecycleType.Progression;
        // Starts empty rather than null so callers can add phases directly, while the protected
        // setter stops outside code from replacing the list.
        Phases = new List<PhaseResource>();
    }

    public IList<PhaseResource> Phases { get; protected set; }
}

public class EphemeralEnvironmentLifecycleResourceV2 : LifecycleResourceBaseV2
{
    public EphemeralEnvironmentLifecycleResourceV2(
        LifecycleId id,
        SpaceId spaceId,
        string slug,
        string name,
        DeploymentEnvironmentId parentEnvironmentId) : base(id, spaceId, slug, name)
    {
        Type = LifecycleType.EphemeralEnvironment;
        ParentEnvironmentId = parentEnvironmentId;
    }

    /// <summary>
    /// Typed as an environment id here, unlike the plain string parent id on the ephemeral
    /// environment resource.
    /// </summary>
    public DeploymentEnvironmentId ParentEnvironmentId { get; set; }
}
