/*
 * Test-only command handler that puts a named ephemeral environment and one project into a chosen
 * provisioning status. Handle loads the project and the parent environment. It then reuses an
 * ephemeral environment matched by name, or allocates an id and adds a new one. Next it replays
 * the domain transitions that lead to the requested status and saves the environment with Update.
 * Transitions that need a runbook run get one built in memory by DummyRun, and the response
 * carries the environment's id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class CreateEphemeralEnvironmentForTestingCommandHandler : IHandleCommand<CreateEphemeralEnvironmentForTestingCommand, CreateEphemeralEnvironmentForTestingResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    /// <summary>
    /// The only writable store in this handler; both the Add of a new environment and the Update
    /// after the status change go through it.
    /// </summary>
    readonly IDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentStore;
    readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore;
    /// <summary>
    /// Supplies the time passed to the two failure transitions in SetStatusForProject.
    /// </summary>
    readonly IClock clock;

    public CreateEphemeralEnvironmentForTestingCommandHandler(
        IReadOnlyDocumentStore<Project, string> projectStore,
        IDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralEnvironmentStore,
        IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore,
        IClock clock)
    {
        this.projectStore = projectStore;
        this.ephemeralEnvironmentStore = ephemeralEnvironmentStore;
        this.parentEnvironmentStore = parentEnvironmentStore;
        this.clock = clock;
    }

    public async Task<CreateEphemeralEnvironmentForTestingResponse> Handle(CreateEphemeralEnvironmentForTestingCommand command, CancellationToken cancellationToken)
    {
        // The project is read through the store as given, while the parent is read with all
        // permissions; .Value unwraps the typed ids carried by the command.
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        var parent = await parentEnvironmentStore.AsUserWithAllPermissions().GetAsync(command.ParentEnvironmentId.Value, cancellationToken);
        // Slug and Created are only used when a new environment is built, so a reused environment
        // keeps its stored slug and creation time.
        var ephemeralEnvironment = await GetOrCreateEphemeralEnvironment(command.SpaceId, parent, command.Name, command.Slug, command.Created, cancellationToken);

        // Converts the command's Status into the enum that SetStatusForProject switches on.
        var status = command.Status.ToEnum<EphemeralEnvironmentProjectStatus>();
        await SetStatusForProject(ephemeralEnvironment, project, status, cancellationToken);

        // The returned id is the environment's, whether it was found by name or newly created.
        return new CreateEphemeralEnvironmentForTestingResponse(ephemeralEnvironment.Id.ToDeploymentEnvironmentId());
    }

    async Task<EphemeralDeploymentEnvironment> GetOrCreateEphemeralEnvironment(SpaceId spaceId, ParentDeploymentEnvironment parentEnvironment, string name, string slug, DateTimeOffset created, CancellationToken cancellationToken)
    {
        //if one already exists with this name, just return it, otherwise create a new one
        var existingEnvironment = await ephemeralEnvironmentStore
            .AsUserWithAllPermissions("We need to search all environments to ensure it does not exist. Command is only used for testing so we don't need additional permission checks.")
            .AsReadOnly()
            .Query()
            .Where(x => x.Name == name)
            .FirstOrDefaultAsync(cancellationToken);

        if (existingEnvironment != null)
        {
            // A matching name under a different parent throws instead of being reused; a match
            // under the same parent is returned as stored.
            if (existingEnvironment.ParentEnvironmentId != parentEnvironment.Id)
                throw new InvalidOperationException(
                    $"An ephemeral environment with the name '{name}' already exists in space '{spaceId}' with a different parent environment.");
            return existingEnvironment;
        }

        // The id is allocated from the store before the entity is built, because the constructor
        // takes it as a deployment environment id.
        var id = await ephemeralEnvironmentStore.AllocateId(cancellationToken);
        var ephemeralEnvironment = new EphemeralDeploymentEnvironment(spaceId,
            id.ToDeploymentEnvironmentId(),
            parentEnvironment,
            name,
            slug,
            created,
            null);

        // Add stores the new environment; Handle then calls Update on this same instance after the
        // status transitions.
        await ephemeralEnvironmentStore.Add(ephemeralEnvironment, cancellationToken);
        return ephemeralEnvironment;
    }

    async Task SetStatusForProject(EphemeralDeploymentEnvironment environment, Project project, EphemeralEnvironmentProjectStatus status, CancellationToken cancellationToken)
    {
        // Each status is reached by replaying the transitions that lead to it. For example,
        // Deprovisioned runs ProjectProvisioned then ProjectDeprovisioned, and
        // DeprovisioningFailed runs ProjectProvisioned, DeprovisionProject, then
        // ProjectDeprovisioningFailed.
        switch (status)
        {
            case EphemeralEnvironmentProjectStatus.Provisioning:
                environment.ProvisionProject(project, DummyRun(project, environment));
                break;

            case EphemeralEnvironmentProjectStatus.Provisioned:
                environment.ProjectProvisioned(project);
                break;

            case EphemeralEnvironmentProjectStatus.ProvisioningFailed:
                environment.ProvisionProject(project, DummyRun(project, environment));
                environment.ProjectProvisioningFailed(project, "Provisioning failed for testing purposes", clock);
                break;

            case EphemeralEnvironmentProjectStatus.Deprovisioning:
                environment.ProjectProvisioned(project);
                environment.DeprovisionProject(project, DummyRun(project, environment));
                break;

            case EphemeralEnvironmentProjectStatus.Deprovisioned:
                environment.ProjectProvisioned(project);
                environment.ProjectDeprovisioned(project);
                break;

            case EphemeralEnvironmentProjectStatus.DeprovisioningFailed:
                environment.ProjectProvisioned(project);
                environment.DeprovisionProject(project, DummyRun(project, environment));
                environment.ProjectDeprovisioningFailed(project, "Deprovisioning failed for testing purposes", clock);
                break;

            // No transition is applied, but the environment still goes through Update below.
            case EphemeralEnvironmentProjectStatus.NotProvisioned:
                break;

            // An unknown value throws before Update, so no status change is saved, although a
            // newly created environment has already been added by then.
            default:
                throw new ArgumentOutOfRangeException(nameof(status), status, null);
        }

        // Saves the transitions applied in the switch above.
        await ephemeralEnvironmentStore.Update(environment, cancellationToken);
    }

    /// <summary>
    /// Builds an in-memory runbook run from fixed ids and names for the transitions that require
    /// one; this method stores nothing itself.
    /// </summary>
    static RunbookRun DummyRun(Project project, EphemeralDeploymentEnvironment environment)
    {
        return new RunbookRun(
            "RunbookRuns-10",
            project,
            new Runbook(null, project.SpaceId, project.Id.ToProjectId(), "Name", "test-runbook"),
            new RunbookSnapshot(null, project.SpaceId, "Name", project.Id.ToProjectId(), "Runbooks-1".ToRunbookId(), new RunbookProcessDatabaseId("RunbookProcess-1")),
            environment);
    }
}
