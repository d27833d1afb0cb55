/*
 * Turns a started server task into a StartExecutionCommand, for either a deployment or a runbook
 * run. Create picks the branch by task kind and loads the related documents one after another:
 * space, project, manifest variables, tenant, process, environment, tag sets, worker pools in the
 * same space, interruptions and per-action custom properties. It then passes them to a static
 * per-kind method, which supplies the parts that differ: execution DTO, connectivity policy,
 * skipped actions and channel. Both kinds then share CreateCommand, which maps everything into
 * message DTOs. The static methods take every input as a parameter and touch no store.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.Variables;
using OctopusTenantTag = Octopus.Variables.TenantTag;
using NodaTime;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.WorkerPools;

namespace Octopus.Core.Orchestration.ServerTasks.Rules.WhenAServerTaskIsStarted
{
    /// <summary>
    /// Holds only injected stores and helpers. Create is the one entry point that reads from them,
    /// and the public static builders can be called directly with preloaded documents.
    /// </summary>
    public class StartExecutionCommandFactory
    {
        /// <summary>
        /// These names are passed to ManifestVariablesHelper.VerifyAndUnfreeze as the execution
        /// type name. The deployment branch uses the first and the runbook branch uses the second.
        /// </summary>
        const string DeploymentExecutionTypeName = "deployment";
        const string RunbookRunExecutionTypeName = "runbook run";
        
        /// <summary>
        /// Every store below is only read in this class, including the ones typed as writable
        /// IDocumentStore.
        /// </summary>
        readonly IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        readonly IStepPackageInputSchemaQuery stepPackageInputSchemaQuery;
        readonly TagTesterFactory tagTesterFactory;
        readonly IDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly ActionCustomPropertiesLoaderRegistry actionCustomPropertiesLoaderRegistry;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IInterruptionDtoRepository interruptionDtoRepository;

        /// <summary>
        /// Only assigns dependencies; no loading happens until Create is called.
        /// </summary>
        public StartExecutionCommandFactory(
            IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Release, CalvaDor.MessageContracts.Features.Projects.Releases.ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
            IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
            TagTesterFactory tagTesterFactory,
            IDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore, 
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore, 
            ActionCustomPropertiesLoaderRegistry actionCustomPropertiesLoaderRegistry,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Space, string> spaceDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IInterruptionDtoRepository interruptionDtoRepository
        )
        {
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.stepPackageInputSchemaQuery = stepPackageInputSchemaQuery;
            this.tagTesterFactory = tagTesterFactory;
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.actionCustomPropertiesLoaderRegistry = actionCustomPropertiesLoaderRegistry;
            this.runbookDocumentStore = runbookDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.interruptionDtoRepository = interruptionDtoRepository;
        }

        /// <summary>
        /// The deployment check runs before the runbook-run check, and a task matching neither
        /// throws. Each document load is awaited in sequence with the same cancellation token, so
        /// cancelling stops at whichever load is in progress.
        /// </summary>
        public async Task<StartExecutionCommand> Create(
            ServerTask serverTask,
            Instant startTime,
            ActivityTraceId activityTraceId,
            ActivitySpanId activitySpanId,
            CancellationToken cancellationToken,
            ProcessExecutionId processExecutionId)
        {
            if (serverTask.IsDeployment())
            {
                // The deployment's space, project, release, tenant, process, channel and
                // environment ids drive every later load in this branch.
                var deployment = await this.deploymentDocumentStore.GetAsync(serverTask.GetDeploymentId(), cancellationToken);
                var space = await this.spaceDocumentStore.GetAsync(deployment.SpaceId.Value, cancellationToken);
                var project = await this.projectDocumentStore.GetAsync(deployment.ProjectId.Value, cancellationToken);
                // This is null when the deployment has no manifest variable set id, or when that
                // set is not found.
                var manifestVariables = await this.LoadManifestVariables(deployment.ManifestVariableSetId, cancellationToken);
                var release = await this.releaseDocumentStore.GetAsync(deployment.ReleaseId, cancellationToken);

                // This stays null for an untenanted deployment. No tenant store call is made in
                // that case.
                var tenant = await this.LoadTenant(deployment.TenantId, cancellationToken);

                // The process id is wrapped in DeploymentProcessDatabaseId because that is the key
                // type of the process store.
                var deploymentProcess = await this.deploymentProcessDocumentStore.GetAsync(new DeploymentProcessDatabaseId(deployment.DeploymentProcessId), cancellationToken);

                var channel = await this.channelDocumentStore.GetAsync(deployment.ChannelId.Value, cancellationToken);
                var environment = await this.environmentDocumentStore.GetAsync(deployment.EnvironmentId.Value, cancellationToken);
                // Tag sets are not filtered by the deployment's space; see GetAllTagSets.
                var tagSets = await this.GetAllTagSets(cancellationToken);

                // Git source reference paths are resolved from the process itself, using the step
                // package input schema query.
                var gitSourceReferencePaths = deploymentProcess.GetResolvedGitSourceReferencePaths(stepPackageInputSchemaQuery);

                // Only worker pools whose SpaceId equals the deployment's space are sent with the
                // command.
                var workerPools = await this.workerPoolDocumentStore.Query()
                    .Where(w => w.SpaceId == deployment.SpaceId)
                    .ToListAsync(cancellationToken);

                // Interruptions are fetched by this server task's id, converted with
                // ToServerTaskId.
                var interruptions = await this.interruptionDtoRepository.GetInterruptionsForServerTask(serverTask.Id.ToServerTaskId(), cancellationToken);

                // The dictionary is keyed by action id, and only actions whose ActionType has a
                // registered loader get an entry. Each loader runs once per matching action with
                // the deployment's space, project, environment and tenant. For example, two
                // actions of one registered type cause two Load calls, while an action of an
                // unregistered type adds nothing.
                var actionCustomProperties = new Dictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto>();
                foreach (var action in deploymentProcess.GetAllResolvedActions())
                {
                    var loader = this.actionCustomPropertiesLoaderRegistry.Get(action.ActionType);
                    if (loader != null)
                    {
                        actionCustomProperties[action.Id.ToDeploymentActionId()] = await loader.Load(deployment.SpaceId, deployment.ProjectId, deployment.EnvironmentId, deployment.TenantId, cancellationToken);
                    }
                }

                // The release and channel are needed only on this path. CreateForDeployment takes
                // the connectivity policy from the release.
                return CreateForDeployment(serverTask, startTime, deployment, space, project, release, channel, tenant, manifestVariables, DeploymentExecutionTypeName, deploymentProcess, tagSets, environment, tagTesterFactory, gitSourceReferencePaths, workerPools, activityTraceId, activitySpanId, processExecutionId, interruptions, actionCustomProperties);
            }

            // This mirrors the deployment branch, but it has no release or channel, and the
            // connectivity policy may come from the runbook.
            if (serverTask.IsRunbookRun())
            {
                var runbookRun = await this.runbookRunDocumentStore.GetAsync(serverTask.GetRunbookRunId(), cancellationToken);
                var space = await this.spaceDocumentStore.GetAsync(runbookRun.SpaceId.Value, cancellationToken);
                var project = await this.projectDocumentStore.GetAsync(runbookRun.ProjectId.Value, cancellationToken);
                var manifestVariables = await this.LoadManifestVariables(runbookRun.ManifestVariableSetId, cancellationToken);

                var tenant = await this.LoadTenant(runbookRun.TenantId, cancellationToken);

                // The process is loaded through the run's FrozenRunbookProcessId, not through the
                // runbook.
                var runbookProcess = await this.runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbookRun.FrozenRunbookProcessId), cancellationToken);

                var environment = await this.environmentDocumentStore.GetAsync(runbookRun.EnvironmentId.Value, cancellationToken);
                var tagSets = await this.GetAllTagSets(cancellationToken);

                var gitSourceReferencePaths = runbookProcess.GetResolvedGitSourceReferencePaths(stepPackageInputSchemaQuery);

                var workerPools = await this.workerPoolDocumentStore.Query()
                    .Where(w => w.SpaceId == runbookRun.SpaceId)
                    .ToListAsync(cancellationToken);

                // If no policy has been set, use the default policy off the runbook
                var connectivityPolicy = runbookRun.ConnectivityPolicy ?? (await this.runbookDocumentStore.GetAsync(new RunbookDatabaseId(runbookRun.RunbookId), cancellationToken)).ConnectivityPolicy;

                // As in the deployment branch, interruptions are looked up by the server task id.
                var interruptions = await this.interruptionDtoRepository.GetInterruptionsForServerTask(serverTask.Id.ToServerTaskId(), cancellationToken);

                // Same loader rule as the deployment branch, scoped by the runbook run's space,
                // project, environment and tenant.
                var actionCustomProperties = new Dictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto>();
                foreach (var action in runbookProcess.GetAllResolvedActions())
                {
                    var loader = this.actionCustomPropertiesLoaderRegistry.Get(action.ActionType);
                    if (loader != null)
                    {
                        actionCustomProperties[action.Id.ToDeploymentActionId()] = await loader.Load(runbookRun.SpaceId, runbookRun.ProjectId, runbookRun.EnvironmentId, runbookRun.TenantId, cancellationToken);
                    }
                }

                // The connectivity policy resolved above is passed explicitly, because a runbook
                // run has no release to read it from.
                return CreateForRunbookRun(serverTask, startTime, runbookRun, space, project, tenant, manifestVariables, RunbookRunExecutionTypeName, runbookProcess, tagSets, environment, tagTesterFactory, gitSourceReferencePaths, workerPools, connectivityPolicy, activityTraceId, activitySpanId, processExecutionId, interruptions, actionCustomProperties);
            }

            // The task name is included in the message; description and id are not.
            throw new NotSupportedException($"Cannot create an execution for a server task {serverTask.Name}");
        }

        /// <summary>
        /// This supplies the deployment-specific inputs to CreateCommand: the execution DTO mapped
        /// from the deployment, the release's DeploymentSettings.ConnectivityPolicy, the
        /// deployment's SkipActions copied to an array, and the channel.
        /// </summary>
        public static StartExecutionCommand CreateForDeployment(
            ServerTask serverTask,
            Instant startTime,
            Model.Projects.Deployment deployment,
            Space space,
            Project project,
            Model.Projects.Release release,
            Channel channel,
            Tenant? tenant,
            VariableSet? manifestVariables,
            string executionTypeName,
            DeploymentProcess deploymentProcess,
            IReadOnlyList<TagSet> tagSets,
            DeploymentEnvironmentBase environment,
            BaseTagTesterFactory tagTesterFactory,
            DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths,
            IReadOnlyCollection<WorkerPool> workerPools,
            ActivityTraceId activityTraceId,
            ActivitySpanId activitySpanId,
            ProcessExecutionId processExecutionId,
            IReadOnlyCollection<ExecutionsInterruptionDto> interruptions,
             IDictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto> actionCustomPropertiesDtos
            )
        {
            return CreateCommand(
                serverTask,
                startTime,
                MapFromDeploymentToExecutionDto.Map(deployment),
                space.Name,
                project.Name,
                release.DeploymentSettings.ConnectivityPolicy,
                deployment.SkipActions.ToArray(),
                channel,
                tenant,
                manifestVariables,
                executionTypeName,
                deploymentProcess,
                tagSets,
                environment,
                tagTesterFactory,
                gitSourceReferencePaths,
                workerPools,
                activityTraceId,
                activitySpanId,
                processExecutionId,
                interruptions,
                actionCustomPropertiesDtos
            );
        }

        /// <summary>
        /// This uses the policy chosen by Create, the run's SkipActions copied to an array, and a
        /// null channel, since runbook runs carry none.
        /// </summary>
        public static StartExecutionCommand CreateForRunbookRun(
            ServerTask serverTask,
            Instant startTime,
            RunbookRun runbookRun,
            Space space,
            Project project,
            Tenant? tenant,
            VariableSet? manifestVariables,
            string executionTypeName,
            RunbookProcess runbookProcess,
            IReadOnlyList<TagSet> tagSets,
            DeploymentEnvironmentBase environment,
            BaseTagTesterFactory tagTesterFactory,
            DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths,
            IReadOnlyCollection<WorkerPool> workerPools,
            DeploymentConnectivityPolicy connectivityPolicy,
            ActivityTraceId activityTraceId,
            ActivitySpanId activitySpanId,
            ProcessExecutionId processExecutionId,
            IReadOnlyCollection<ExecutionsInterruptionDto> interruptions,
            IDictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto> actionCustomPropertiesDtos)
        {
            return CreateCommand(
                serverTask,
                startTime,
                MapFromRunbookRunToExecutionDto.Map(runbookRun),
                space.Name,
                project.Name,
                connectivityPolicy,
                runbookRun.SkipActions.ToArray(),
                null,
                tenant,
                manifestVariables,
                executionTypeName,
                runbookProcess,
                tagSets,
                environment,
                tagTesterFactory,
                gitSourceReferencePaths,
                workerPools,
                activityTraceId,
                activitySpanId,
                processExecutionId,
                interruptions,
                actionCustomPropertiesDtos
            );
        }

        /// <summary>
        /// This is shared by both kinds. It maps tags, the process, environment, policy, tenant,
        /// manifest variables and worker pools into DTOs, then combines them with the identifiers
        /// and tracing ids into one command.
        /// </summary>
        static StartExecutionCommand CreateCommand(
            ServerTask serverTask,
            Instant startTime,
            ExecutionDto execution,
            string spaceName,
            string projectName,
            DeploymentConnectivityPolicy connectivityPolicy,
            string[] skipActions,
            Channel? channel,
            Tenant? tenant,
            VariableSet? manifestVariables,
            string executionTypeName,
            IProcess deploymentProcess,
            IReadOnlyList<TagSet> tagSets,
            DeploymentEnvironmentBase environment,
            BaseTagTesterFactory tagTesterFactory,
            DeploymentActionGitSourceReferencePathCollection gitSourceReferencePaths,
            IReadOnlyCollection<WorkerPool> workerPools,
            ActivityTraceId activityTraceId,
            ActivitySpanId activitySpanId,
            ProcessExecutionId processExecutionId,
            IReadOnlyCollection<ExecutionsInterruptionDto> interruptions,
            IDictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto> actionCustomPropertiesDtos)
        {
            // Tags from every set are flattened into one array in set order. For example, sets
            // with 3 and 2 tags give 5 mapped tags.
            var tags = tagSets
                .SelectMany(tagSet => tagSet.Tags)
                .Select(TagMapper.Map)
                .ToArray();

            // The tenant tag tester is built from a one-element array holding the mapped tenant,
            // and the mapping runs whether or not a tenant is present. When there is no manifest
            // set, an empty variable collection is used, so the mapper never receives a null
            // collection.
            var process = MapFromIProcessToExecutionProcessDto.Map(deploymentProcess, gitSourceReferencePaths, tagTesterFactory, tagTesterFactory.TenantTagTesterFor(new[] { TenantMapper.Map(tenant) }), skipActions, environment, manifestVariables?.Variables ?? ReadOnlyVariableCollection.Empty, actionCustomPropertiesDtos, channel);

            // The description is the task description, followed by a space and the additional
            // description when that is non-empty. For example, "Deploy A" with "to Prod" gives
            // "Deploy A to Prod", while a null or empty addition leaves "Deploy A" unchanged.
            var description = serverTask.Description;

            if (!string.IsNullOrEmpty(serverTask.AdditionalDescription))
                description += " " + serverTask.AdditionalDescription;

            // Trace and span ids are sent as hex strings. Interruptions are copied into a new
            // list, and worker pools are mapped into an array.
            return new StartExecutionCommand(
                processExecutionId,
                serverTask.Id.ToServerTaskId(),
                description,
                serverTask.GetCorrelationId(),
                startTime,
                tags,
                execution,
                process,
                MapFromDeploymentEnvironmentBaseToExecutionEnvironmentDto.Map(environment),
                MapFromDeploymentConnectivityPolicyToDeploymentConnectivityPolicyDto.Map(connectivityPolicy),
                TenantMapper.Map(tenant),
                tenant?.Name,
                GetVerifiedVManifestVariables(manifestVariables, executionTypeName),
                workerPools.Select(MapFromWorkerPoolToWorkerPoolDto.Map).ToArray(),
                activityTraceId.ToHexString(),
                activitySpanId.ToHexString(),
                interruptions.ToList(),
                spaceName,
                projectName
            );
        }

        /// <summary>
        /// A null id returns null without querying the store. Otherwise the tenant is fetched by
        /// its Value.
        /// </summary>
        async Task<Tenant?> LoadTenant(TenantId? tenantId, CancellationToken cancellationToken)
        {
            if (tenantId is null)
                return null;

            return await tenantDocumentStore.GetAsync(tenantId.Value, cancellationToken);
        }

        /// <summary>
        /// This gives null in two cases: a null id, where no store call is made, and an id with no
        /// matching set, because GetOrNullAsync is used rather than GetAsync.
        /// </summary>
        async Task<VariableSet?> LoadManifestVariables(string? manifestVariableSetId, CancellationToken cancellationToken)
        {
            if (manifestVariableSetId == null)
            {
                return null;
            }

            return await this.variableSetDocumentStore.GetOrNullAsync(new VariableSetDatabaseId(manifestVariableSetId), cancellationToken);
        }

        /// <summary>
        /// Every tag set is returned with no space or other filter, read with all permissions
        /// through a full-table cache.
        /// </summary>
        async Task<IReadOnlyList<TagSet>> GetAllTagSets(CancellationToken cancellationToken)
        {
            return await tagSetDocumentStore.AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// This passes the possibly null set and the execution type name to
        /// ManifestVariablesHelper.VerifyAndUnfreeze, then converts that result's Variables into a
        /// VariableCollection for the command.
        /// </summary>
        static VariableCollection GetVerifiedVManifestVariables(VariableSet? manifestVariables, string executionTypeName)
        {
            return ManifestVariablesHelper.VerifyAndUnfreeze(manifestVariables, executionTypeName).Variables.ToVariableCollection();
        }
    }
}
