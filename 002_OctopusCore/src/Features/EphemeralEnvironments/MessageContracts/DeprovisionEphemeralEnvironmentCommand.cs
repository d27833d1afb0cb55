/*
 * Asks for one ephemeral environment, identified by space and environment id, to be deprovisioned.
 * The response carries a read-only collection of runbook runs for the deprovisioning. The command
 * is marked space-scoped through ISpaceScoped and supplies SpaceId for it.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class DeprovisionEphemeralEnvironmentCommand : ICommand<DeprovisionEphemeralEnvironmentCommand, DeprovisionEphemeralEnvironmentResponse>, ISpaceScoped
{
    public DeprovisionEphemeralEnvironmentCommand(SpaceId spaceId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected DeprovisionEphemeralEnvironmentCommand() { }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId Id { get; set; } = null!;
}

[MessageContract]
public class DeprovisionEphemeralEnvironmentResponse
{
    /// <summary>
    /// The collection is stored as passed. An empty collection is a valid value and differs from
    /// the null! default left by the protected constructor.
    /// </summary>
    public DeprovisionEphemeralEnvironmentResponse(IReadOnlyCollection<EphemeralEnvironmentRunbookRun> deprovisioning)
    {
        DeprovisioningRuns = deprovisioning;
    }

    protected DeprovisionEphemeralEnvironmentResponse() { }

    [Required]
    public IReadOnlyCollection<EphemeralEnvironmentRunbookRun> DeprovisioningRuns { get; set; } = null!;
}
