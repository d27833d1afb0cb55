/*
 * Asks for an ephemeral environment to be deprovisioned for a single project, naming the space,
 * project and environment, and returns at most one runbook run. Unlike the environment-wide
 * deprovision command, this one adds ProjectId, and its response holds a single optional run
 * instead of a collection.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

[MessageContract]
public class DeprovisionEphemeralEnvironmentForProjectCommand: ICommand<DeprovisionEphemeralEnvironmentForProjectCommand, DeprovisionEphemeralEnvironmentForProjectResponse>, ISpaceScoped
{
    public DeprovisionEphemeralEnvironmentForProjectCommand(SpaceId spaceId, ProjectId projectId, DeploymentEnvironmentId environmentId)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        EnvironmentId = environmentId;
    }

    protected DeprovisionEphemeralEnvironmentForProjectCommand() { }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId EnvironmentId { get; set; } = null!;
}

[MessageContract]
public class DeprovisionEphemeralEnvironmentForProjectResponse
{
    /// <summary>
    /// The response declares no constructor, so the default public one applies and
    /// DeprovisioningRun stays null unless a handler sets it.
    /// </summary>
    [Optional]
    public EphemeralEnvironmentRunbookRun? DeprovisioningRun { get; set; }
}
