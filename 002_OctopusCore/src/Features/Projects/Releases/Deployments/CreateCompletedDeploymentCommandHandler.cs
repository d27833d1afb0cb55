/*
 * Records a deployment that has already finished, creating its deployment document, server task
 * and deployment variable set in one call. It loads the release, then the release's project, the
 * environment and, when one is given, the tenant. Next it allocates ids for the deployment and the
 * task, builds both documents with Deployment.CompletedDeployment and stores them. After that it
 * inserts a variable set owned by the deployment and updates the deployment to point at that set.
 * The response carries resource forms of the deployment and its task.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.Projects.Releases.Deployments
{
    internal class CreateCompletedDeploymentCommandHandler : IHandleCommand<CreateCompletedDeploymentCommand, CreateCompletedDeploymentResponse>
    {
        readonly IDocumentStore<Deployment, DeploymentId> deploymentStore;
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantStore;
        readonly IIdAllocator idAllocator;

        public CreateCompletedDeploymentCommandHandler(
            IDocumentStore<Deployment, DeploymentId> deploymentStore,
            IDocumentStore<ServerTask, string> serverTaskStore,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IDocumentStore<VariableSet, VariableSetIdentifier> variableSetStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantStore,
            IIdAllocator idAllocator)
        {
            this.deploymentStore = deploymentStore;
            this.serverTaskStore = serverTaskStore;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.variableSetStore = variableSetStore;
            this.projectStore = projectStore;
            this.releaseStore = releaseStore;
            this.deploymentEnvironmentStore = deploymentEnvironmentStore;
            this.tenantStore = tenantStore;
            this.idAllocator = idAllocator;
        }

        public async Task<CreateCompletedDeploymentResponse> Handle(CreateCompletedDeploymentCommand command, CancellationToken cancellationToken)
        {
            // The release has to be loaded first because the project id is read from it, not from
            // the command.
            var release = await releaseStore.GetAsync(command.ReleaseId, cancellationToken);
            var project = await projectStore.GetAsync(release.ProjectId.Value, cancellationToken);
            var environment = await deploymentEnvironmentStore.GetAsync(command.EnvironmentId.Value, cancellationToken);
            // TenantId is optional. When it is null, no tenant is loaded and null is passed to
            // both GetName and CompletedDeployment.
            var tenant = command.TenantId != null ? await tenantStore.GetAsync(command.TenantId.Value, cancellationToken) : null;

            DeploymentId deploymentId = await idAllocator.AllocateIdAsync<Deployment, DeploymentId>(cancellationToken);
            // The name depends on the environment, the release and the optional tenant. GetName
            // also receives the deployment store's query executor.
            var deploymentName = Deployment.GetName(deploymentStore.GetQueryExecutor(), environment, release, tenant);

            // The task id is allocated before the documents are built, so CompletedDeployment
            // receives both the deployment id and the task id.
            string serverTaskId = await idAllocator.AllocateIdAsync<ServerTask, string>(cancellationToken);

            // Times, machine id lists, flags and change notes are passed through from the command
            // unchanged. Only the process snapshot id comes from the release, in its legacy string
            // form.
            var (deployment, serverTask) = Deployment.CompletedDeployment(
                deploymentId,
                deploymentName,
                project,
                release,
                release.ProjectDeploymentProcessSnapshotId.ToLegacyStringId(),
                environment,
                tenant,
                serverTaskId.ToServerTaskId(),
                command.CompletionTime,
                command.QueueTime,
                command.SpecificMachineIds,
                command.DeployedToMachineIds,
                command.UseGuidedFailure,
                command.FailedToDeploy,
                command.HasWarningsOrErrors,
                command.ChangesMarkdown
            );

            await deploymentStore.Add(deployment, cancellationToken);
            await serverTaskStore.Add(serverTask, cancellationToken);

            // TaskId is set on the in-memory deployment after both adds. It is persisted only by
            // the Update near the end of this method.
            deployment.TaskId = serverTask.Id;

            var variableSet = new DeploymentVariables(
                command.SpaceId,
                deploymentId,
                null
            );

            // The set's database id is derived from the deployment as its owner. This step needs
            // the allocated deployment id and must run before the insert.
            variableSet.WithId<DeploymentVariables, VariableSetIdentifier>(new VariableSetDatabaseId(VariableSet.GetIdStringForOwner<Deployment, DeploymentId>(deployment)));

            // The insert goes through a system-level runner, with the attached text given as the
            // reason.
            await variableSetStore
                .GetQueryExecutor()
                .AsSystemRunner("Inserting variable sets requires system-level permissions")
                .InsertAsync(variableSet, cancellationToken);

            // The link is stored in legacy string form. The following Update writes it together
            // with TaskId.
            deployment.ManifestVariableSetId = variableSet.Id.ToLegacyStringId();

            await deploymentStore
                .AsSystemRunner("Modifying a deployment requires system-level permissions").Update(deployment, cancellationToken);

            var deploymentResource = deployment.ToDeploymentResource();
            // The task resource is built asynchronously from the stored server task by the
            // injected creator.
            var taskResource = await taskResourceFromServerTaskCreator.Create(serverTask, cancellationToken);

            return new CreateCompletedDeploymentResponse(
                deploymentResource,
                taskResource
            );
        }
    }
}
