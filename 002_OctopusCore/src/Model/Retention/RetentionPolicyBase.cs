/*
 * Abstract base for per-space default retention policies, stored in the RetentionDefault table.
 * The unique constraint on RetentionType plus SpaceId allows at most one policy of each type in a
 * space.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Model.Policies;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Retention;

[Table("RetentionDefault")]
[UniqueConstraint("RetentionDefaultUniqueRetentionTypePerSpace", "A default retention policy of this type already exists. Please choose a different policy type.", nameof(RetentionType), nameof(SpaceId))]
public abstract class RetentionPolicyBase : Aggregate, IDocument, IMayHaveSpace
{
    protected RetentionPolicyBase(SpaceId spaceId, string id, string name)
    {
        SpaceId = spaceId;
        Id = id;
        Name = name;
    }

    /// <summary>
    /// Virtual so that a subclass can override it with an initializer that fixes its own
    /// discriminator value.
    /// </summary>
    public virtual RetentionType RetentionType { get; protected set; }

    public SpaceId SpaceId { get; protected set; }

    public string Id { get; protected set; }

    public string Name { get; protected set; }

    public static readonly string MachinePackageCacheIdPrefix = "MachinePackageCacheRetentionDefault";
}
