/*
 * Represents an ephemeral environment resource that marks itself with the Ephemeral type. It
 * records a sort order and its parent environment's identifier, which is held as a plain string
 * rather than a typed environment id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

public class EphemeralEnvironmentV2Resource : BaseEnvironmentV2Resource
{
    public EphemeralEnvironmentV2Resource(
        DeploymentEnvironmentId id,
        SpaceId spaceId,
        string slug,
        string name,
        int sortOrder,
        string parentEnvironmentId) : base(id, spaceId, slug, name)
    {
        Type = EnvironmentTypes.Ephemeral;
        SortOrder = sortOrder;
        ParentEnvironmentId = parentEnvironmentId;
    }

    public int SortOrder { get; private set; }
    public string ParentEnvironmentId { get; private set; }
}
