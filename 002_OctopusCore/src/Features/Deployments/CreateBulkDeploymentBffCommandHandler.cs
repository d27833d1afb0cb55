/*
 * Records a bulk deployment request and the server task that will carry it out, then returns the
 * task's id and link. Handle allocates both ids first and maps each requested deployment into the
 * stored BulkDeployment document, which it saves. It then builds a BulkDeployment server task
 * whose arguments point back at that document. The task's concurrency tag is cleared and its id
 * set before it is saved and turned into a task resource for the response link.
 */
using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.Create.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.BulkDeployment;
using Octopus.Core.Model.Projects.DebugMode;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using Arguments = Octopus.Core.Resources.BuiltInTasks.BulkDeployment.Arguments;

namespace Octopus.Core.Features.Deployments;

public class CreateBulkDeploymentBffCommandHandler : IHandleCommand<CreateBulkDeploymentBffCommand, CreateBulkDeploymentBffResponse>
{
    readonly IOctopusPrincipalInternal octopusPrincipal;
    readonly IDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore;
    readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Core.Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore;
    readonly IClock clock;

    public CreateBulkDeploymentBffCommandHandler(IOctopusPrincipalInternal octopusPrincipal,
        IDocumentStore<BulkDeployment, BulkDeploymentId> bulkDeploymentDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
        ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
        IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        IClock clock)
    {
        this.octopusPrincipal = octopusPrincipal;
        this.bulkDeploymentDocumentStore = bulkDeploymentDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.releaseDocumentStore = releaseDocumentStore;
        this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.clock = clock;
    }
    
    public async Task<CreateBulkDeploymentBffResponse> Handle(CreateBulkDeploymentBffCommand command, CancellationToken cancellationToken)
    {
        // Both ids are allocated before anything is stored, so the BulkDeployment can hold the
        // task id and the task arguments can hold the BulkDeployment id. The task store's string
        // id is converted to a server task id.
        var bulkDeploymentId = await bulkDeploymentDocumentStore.AllocateId(cancellationToken);
        var serverTaskId = (await serverTaskDocumentStore.AllocateId(cancellationToken)).ToServerTaskId();
        // Each request entry maps one to one onto a stored BulkRequestedDeployment, in the same
        // order, and ToList materializes them so the constructor gets a finished list. A null
        // freeze override list stays null through the null-conditional chain instead of becoming
        // empty.
        var requestedDeployments = command.RequestedDeployments.Select(c => new Core.Model.Projects.BulkDeployment.BulkRequestedDeployment(
            environmentId: c.EnvironmentId,
            tenantId: c.TenantId,
            specificMachineIds: c.SpecificMachineIds.ToReadOnlyArray(),
            excludedMachineIds: c.ExcludedMachineIds.ToReadOnlyArray(),
            overrideDeploymentFreezeIds: c.OverrideDeploymentFreezeIds?.Select(f => f.ToDeploymentFreezeId()).ToReadOnlyArray(),
            overrideReason: c.OverrideReason))
            .ToList();

        var bulkDeployment = new BulkDeployment(
            id: bulkDeploymentId,
            requestedDeployments: requestedDeployments,
            taskId: serverTaskId,
            userId: octopusPrincipal.Id.ToUserId(),
            releaseId: command.ReleaseId,
            projectId: command.ProjectId,
            spaceId: command.SpaceId,
            formValues: command.FormValues,
            skipActions: command.SkipActions.ToList(),
            forcePackageDownload: command.ForcePackageDownload,
            forcePackageRedeployment: command.ForcePackageRedeployment,
            useGuidedFailure: command.UseGuidedFailure,
            debugMode: command.DebugMode.GetDebugMode(),
            queueTime: command.QueueTime,
            queueTimeExpiry: command.QueueTimeExpiry
        );

        // The bulk deployment document is saved before the project and release are read and before
        // the task exists.
        await bulkDeploymentDocumentStore.Add(bulkDeployment, cancellationToken);

        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        var release = await releaseDocumentStore.GetAsync(command.ReleaseId, cancellationToken);

        // The description counts the requested entries, so three deployments of project Web
        // release 1.2.0 read "Create 3 deployments for Web release 1.2.0".
        var createFakeTaskCommand = new CreateServerTaskCommand(name: "BulkDeployment",
            description: $"Create {command.RequestedDeployments.Length} deployments for {project.Name} release {release.Version}")
        {
            SpaceId = command.SpaceId
        };

        // This argument links the task back to the stored bulk deployment.
        createFakeTaskCommand.Arguments[Arguments.BulkDeploymentId] = bulkDeploymentId.Value;

        var serverTask = CreateServerTaskCommandHandler.CreateServerTaskFromCommand(createFakeTaskCommand, serverTaskId, clock);

        EnsureUnrestrictedConcurrencyAcrossBulkDeploymentsFor(serverTask);

        // Sets the task's id to the allocated value before it is saved, matching the taskId
        // already recorded in the BulkDeployment.
        IdExtensionMethods.WithId(serverTask, serverTaskId.Value);

        serverTask.ChangeScopeProperties(command.ProjectId);

        await serverTaskDocumentStore.Add(serverTask, cancellationToken);

        var taskResource = await taskResourceFromServerTaskCreator.Create(serverTask, cancellationToken);

        // The location is the string form of the task resource's Self link.
        var response = new CreateBulkDeploymentBffResponse(
            taskId: serverTaskId,
            location: taskResource.Links["Self"].ToString());

        return response;
    }

    /// <summary>
    /// Runs after the task is built, so any tag set while building it is replaced, and the task is
    /// then saved with a null ConcurrencyTag.
    /// </summary>
    void EnsureUnrestrictedConcurrencyAcrossBulkDeploymentsFor(ServerTask serverTask)
    {
        serverTask.ConcurrencyTag = null;
    }
}
