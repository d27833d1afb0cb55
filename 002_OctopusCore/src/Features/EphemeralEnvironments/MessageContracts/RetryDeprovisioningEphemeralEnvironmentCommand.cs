/*
 * Space-scoped command asking to retry deprovisioning of one project's ephemeral environment,
 * answered with a response holding the deprovisioning run. The space, project and environment ids
 * are required and, unlike the ids on the event contracts, can be set publicly after construction.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class RetryDeprovisioningEphemeralEnvironmentCommand : ICommand<RetryDeprovisioningEphemeralEnvironmentCommand, RetryDeprovisioningEphemeralEnvironmentResponse>, ISpaceScoped
{
    public RetryDeprovisioningEphemeralEnvironmentCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
    }

    /// <summary>
    /// Leaves all three ids unset until they are assigned through their setters.
    /// </summary>
    protected RetryDeprovisioningEphemeralEnvironmentCommand()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; }

    [Required]
    public ProjectId ProjectId { get; set; }

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; }
}
