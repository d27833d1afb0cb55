/*
 * Builds the execution plan for a deployment. It loads the deployment first, because its ids
 * select the release, the snapshotted process, the project, the tenant, the channel and the
 * environment. The process steps are run through the step-package transformer and replaced in
 * place before anything else reads the process. The transformed variables, the tenant tags, the
 * custom properties for each action and the mapped entities are then combined by
 * ExecutionPlanFactory. The base class supplies the variable loading and the deployment state, and
 * it receives the variable-set store through the constructor.
 */
using Autofac.Features.Indexed;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;
using Octopus.Variables.Special;
using Execution = Octopus.Core.ExecutionsV2.Executions.Execution;
using DeploymentConnectivityPolicy = Octopus.Core.ExecutionsV2.Connectivity.DeploymentConnectivityPolicy;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

/// <summary>
/// Deployment-specific plan service; the base class is parameterised with the deployment model and
/// its id type.
/// </summary>
public class DeploymentPlanService : ExecutionPlanService<Core.Model.Projects.Deployment, DeploymentId>, IDeploymentPlanService
{
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<Core.Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;
    readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
    readonly IDocumentStore<Core.Model.Tenants.Tenant, string> tenantDocumentStore;
    /// <summary>
    /// Holds only the process store resolved under the "Database" key, so snapshot lookups go
    /// through that registration.
    /// </summary>
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    readonly IDocumentStore<Core.Model.Environments.DeploymentEnvironmentBase, string> environmentDocumentStore;
    readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;
    readonly TagTesterFactory tagTesterFactory;
    readonly IStepPackageProcessTransformer stepPackageProcessTransformer;
    readonly ActionCustomPropertiesLoaderRegistry actionCustomPropertiesLoaderRegistry;

    public DeploymentPlanService(
        IDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<Core.Model.Variables.VariableSet, Core.Model.Variables.VariableSetIdentifier> variableSetDocumentStore,
        IDocumentStore<Core.Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
        IDocumentStore<Release, ReleaseId> releaseDocumentStore,
        IDocumentStore<Core.Model.Tenants.Tenant, string> tenantDocumentStore,
        IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IDocumentStore<Core.Model.Environments.DeploymentEnvironmentBase, string> environmentDocumentStore,
        IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
        TagTesterFactory tagTesterFactory,
        IStepPackageProcessTransformer stepPackageProcessTransformer,
        ActionCustomPropertiesLoaderRegistry actionCustomPropertiesLoaderRegistry
    ) : base(variableSetDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.releaseDocumentStore = releaseDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.environmentDocumentStore = environmentDocumentStore;
        this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
        this.tagTesterFactory =  tagTesterFactory;
        this.stepPackageProcessTransformer = stepPackageProcessTransformer;
        this.actionCustomPropertiesLoaderRegistry = actionCustomPropertiesLoaderRegistry;
        // The indexed collection is keyed by name; only the "Database" entry is resolved, once, at
        // construction time.
        this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
    }

    protected override string ExecutionTypeName => "deployment";

    /// <summary>
    /// Plans from stored snapshots, not the live project process, so calling this again for the
    /// same deployment rebuilds the plan from the same inputs. All lookups use the operation
    /// cancellation token.
    /// </summary>
    public async Task<ExecutionPlan> CreateOrResumePlan(DeploymentId deploymentId, ITaskLog taskLog, IExecutionCancellation executionCancellation)
    {
        // The deployment supplies every id used below, so it has to be loaded before any other
        // lookup.
        var deployment = await deploymentDocumentStore.GetAsync(deploymentId, executionCancellation.OperationCancellationToken);
        var release =  await releaseDocumentStore.GetAsync(deployment.ReleaseId, executionCancellation.OperationCancellationToken);
        
        // we have to recreate the deployment process based on the existing snapshot 
        var deploymentProcess = await snapshotDeploymentProcessDocumentStore.GetAsync(new DeploymentProcessDatabaseId(deployment.DeploymentProcessId), executionCancellation.OperationCancellationToken);
        
        // Variables come from the base class's manifest loading for this deployment, before
        // step-package transformation.
        Core.Model.Variables.VariableSet variableSet = await LoadManifestVariables(deployment, executionCancellation);

        // The transformer returns both new steps and a new variable set. From here on, only
        // transformedVariables are used, for the manifest and for the process mapping.
        var (transformedSteps, transformedVariables) = await stepPackageProcessTransformer.TransformStepPackageSteps(deploymentProcess.GetResolvedSteps(), variableSet, taskLog, executionCancellation.OperationCancellationToken);
        // Clearing before adding replaces the snapshot's steps rather than appending to them.
        // Without it, the git paths, the action loop and the process mapper below would see the
        // original and the transformed steps side by side.
        deploymentProcess.ClearSteps();
        deploymentProcess.AddSteps(transformedSteps);

        var project = await projectDocumentStore.GetAsync(deployment.ProjectId.Value, executionCancellation.OperationCancellationToken);
        // An untenanted deployment has a null TenantId, and then no tenant lookup happens. The
        // null tenant flows into the tag list, the tag tester, TenantMapper and the tenant name
        // passed to the plan.
        var tenant = deployment.TenantId == null ? null : await tenantDocumentStore.GetAsync(deployment.TenantId.Value, executionCancellation.OperationCancellationToken);
        
        var tenantTags = tenant?.GetTenantTags();
        // The manifest takes its channel from the release, not the deployment. With no tenant,
        // tenantTags is null and an empty ReferenceCollection is used; otherwise the tags are
        // spread into a new collection.
        var manifest = new DeploymentManifest(transformedVariables, deployment.ProjectId, deployment.EnvironmentId, release.ChannelId, deployment.TenantId, tenantTags is not null ? [.. tenantTags] : new ReferenceCollection());
        
        var state = LoadOrCreateDeploymentState(deployment);


        // The channel and environment entities are loaded here for the process mapper, unlike the
        // manifest, which only carries their ids.
        var channel = await channelDocumentStore.GetAsync(deployment.ChannelId.Value, executionCancellation.OperationCancellationToken);
        var environment = await environmentDocumentStore.GetAsync(deployment.EnvironmentId.Value, executionCancellation.OperationCancellationToken);
        var execution = MapFromDeploymentToExecution.Map(deployment);
        // Called after the step replacement, so git source paths come from the transformed steps.
        var gitSourceReferencePaths = deploymentProcess.GetResolvedGitSourceReferencePaths(stepPackageInputSchemaQuery);

        // Keyed by action id. Actions whose type has no registered loader get no entry.
        var actionCustomPropertiesDtos = new Dictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto>();
        foreach (var action in deploymentProcess.GetAllResolvedActions())
        {
            // A lookup is made for each action, so two actions of the same type each call that
            // type's loader separately.
            var loader = actionCustomPropertiesLoaderRegistry.Get(action.ActionType);
            if (loader != null)
            {
                // The loader receives only deployment-scoped ids, not the action. Two actions of
                // the same type therefore load with identical arguments, each under its own id.
                actionCustomPropertiesDtos[action.Id.ToDeploymentActionId()] =
                    await loader.Load(deployment.SpaceId, deployment.ProjectId, deployment.EnvironmentId, deployment.TenantId, executionCancellation.OperationCancellationToken);
            }
        }

        // Combines the transformed process with its git paths, its tag testers, the skipped
        // actions from the mapped execution, the environment, the variables, the custom properties
        // and the channel into the executions model.
        var executionProcess = MapFromIProcessToExecutionProcess.Map(
            deploymentProcess,
            gitSourceReferencePaths,
            tagTesterFactory,
            await tagTesterFactory.TenantTagTesterForAsync(executionCancellation.OperationCancellationToken, TenantMapper.Map(tenant)),
            execution.SkipActions.ToArray(),
            environment,
            transformedVariables,
            actionCustomPropertiesDtos,
            channel);
        // The environment is mapped twice: as a full entity for the process mapper above and as
        // the execution environment for the plan.
        var executionEnvironment = ExecutionEnvironmentMapper.Map(environment);
        // The connectivity policy is read from the release's deployment settings.
        var deploymentConnectivityPolicy = MapFromDeploymentConnectivityPolicyToExecutionsDeploymentConnectivityPolicy.Map(release.DeploymentSettings.ConnectivityPolicy);
        // The tenant is mapped again here, so a null tenant gives a null mapped tenant and a null
        // tenant name in the plan.
        return ExecutionPlanFactory.Create(
            execution,
            executionProcess,
            state,
            manifest,
            TenantMapper.Map(tenant),
            tenant?.Name,
            executionEnvironment,
            deploymentConnectivityPolicy,
            ProjectIdExtensionMethods.ToProjectId(project.Id)
        );
    }
}
