/*
 * Domain event recording that a project was deprovisioned from an ephemeral environment, holding
 * the domain objects and the id of the deprovisioning runbook run. It implements IMapToApiEvent,
 * so ToApiEvent turns it into the id-only ProjectDeprovisionedForEphemeralEnvironmentEvent. The
 * primary constructor sets all three get-only properties once.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Project = Octopus.Core.Model.Projects.Project;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class ProjectDeprovisionedForEphemeralEnvironmentDomainEvent(
    EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment,
    Project project,
    RunbookRunId deprovisioningRunbookRunId) : IDomainEvent, IMapToApiEvent
{
    /// <summary>
    /// Passes null for all three values, so an instance built this way has null properties, and
    /// calling ToApiEvent on it would throw a NullReferenceException when it reads
    /// EphemeralDeploymentEnvironment.Id.
    /// </summary>
    protected ProjectDeprovisionedForEphemeralEnvironmentDomainEvent() : this(null!, null!, null!) { }
    [Required]
    public EphemeralDeploymentEnvironment EphemeralDeploymentEnvironment { get; } = ephemeralDeploymentEnvironment;
    [Required]
    public Project Project { get; } = project;
    public RunbookRunId DeprovisioningRunbookRunId { get; } = deprovisioningRunbookRunId;
    /// <summary>
    /// Converts the model ids with ToDeploymentEnvironmentId and ToProjectId, then copies the
    /// runbook run id through the init-only setter.
    /// </summary>
    public IEvent ToApiEvent() => new ProjectDeprovisionedForEphemeralEnvironmentEvent(
        EphemeralDeploymentEnvironment.Id.ToDeploymentEnvironmentId(),
        Project.Id.ToProjectId())
        { DeprovisioningRunbookRunId = DeprovisioningRunbookRunId };
}
