/*
 * Domain event recording that deprovisioning a project from an ephemeral environment failed,
 * together with the runbook run that attempted it. ToApiEvent maps it to
 * ProjectDeprovisioningFailedForEphemeralEnvironmentEvent by converting the environment and
 * project ids and carrying the run id across. Unlike the success event, it uses an explicit
 * constructor and names its environment property Environment.
 */
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Project = Octopus.Core.Model.Projects.Project;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public class ProjectDeprovisioningFailedForEphemeralEnvironmentDomainEvent : IDomainEvent, IMapToApiEvent
{
    /// <summary>
    /// Leaves all three get-only properties at their default values, so ToApiEvent on such an
    /// instance fails when it reads Environment.Id.
    /// </summary>
    protected ProjectDeprovisioningFailedForEphemeralEnvironmentDomainEvent() { }

    public ProjectDeprovisioningFailedForEphemeralEnvironmentDomainEvent(
        EphemeralDeploymentEnvironment environment,
        Project project,
        RunbookRunId deprovisioningRunbookRunId)
    {
        Environment = environment;
        Project = project;
        DeprovisioningRunbookRunId = deprovisioningRunbookRunId;
    }

    [Required] public EphemeralDeploymentEnvironment Environment { get; }
    [Required] public Project Project { get; }
    public RunbookRunId DeprovisioningRunbookRunId { get; }

    public IEvent ToApiEvent() => new ProjectDeprovisioningFailedForEphemeralEnvironmentEvent(
            Environment.Id.ToDeploymentEnvironmentId(),
            Project.Id.ToProjectId())
        { DeprovisioningRunbookRunId = DeprovisioningRunbookRunId };
}
