/*
 * Runs a step that deploys a release of another project as a child deployment, either once on the
 * server or once per target machine. Execute resolves the project, environment, release and
 * optional tenant from the evaluated action variables. It then chooses tenanted, untenanted or
 * skip, checks the deployment condition against existing deployments, creates the child deployment
 * with injected variables and records its ids in the action context. It then polls the child
 * server task, mirroring any pending manual intervention as a linked interruption on the parent
 * task, and finally copies the child's output variables into the parent. Resume uses the saved
 * context keys to keep polling the same child task instead of creating another deployment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model.User;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Forms;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Time;
using Octopus.Core;
using Octopus.Core.Tasks;
using Octopus.Core.Security;
using Octopus.Core.Threading;
using Octopus.Core.Model.Users;
using Octopus.Core.Spaces;
using Octopus.Core.Features.Tags;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Model.Forms;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Extensions;
using Octopus.Core.Resources.Deployments;
using Octopus.Core.Features.Interruptions;
using Octopus.Core.Model;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octostache;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Variables;
using Octopus.Variables.Special;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Routes;
using Octopus.Versioning;
using Octopus.CoreUtilities;
using ExecutionsMachine = Octopus.Core.ExecutionsV2.Machines.ExecutionsMachine;
using ExecutionsDeploymentTarget = Octopus.Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget;
using DebugModeValue = CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DebugModeValue.DebugModeValue;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.DeployRelease
{
    /// <summary>
    /// Serves as a server action, a resumable action and a per-target action; both Execute
    /// overloads share one path, and a non-null machine only narrows which targets the child
    /// deployment uses.
    /// </summary>
    public class DeployReleaseActionHandler : IServerActionHandler, IServerResumeActionHandler, ITargetActionHandler
    {
        /// <summary>
        /// Keys into command.Action.Context; ShouldDeployKey holds bool.TrueString or
        /// bool.FalseString so Resume can tell whether a child deployment was ever created.
        /// </summary>
        private const string ShouldDeployKey = "shouldDeploy";
        /// <summary>
        /// The child task id, deployment id and release description are written once the child
        /// deployment exists and are read back by Resume.
        /// </summary>
        private const string ChildTaskIdKey = "childTaskId";
        private const string DeploymentIdKey = "deploymentId";
        /// <summary>
        /// When this key is present, Execute reloads the deployment named by DeploymentIdKey
        /// instead of creating one, and ShouldResume returns true.
        /// </summary>
        private const string InterruptionIdKey = "interruptionId";
        private const string ReleaseDescriptionKey = "releaseDescription";

        private readonly ITaskContext task;
        private readonly IClock clock;
        private readonly IOctopusPrincipalLoader principalLoader;
        private readonly IThrottledClusterWideMutex throttledClusterWideMutex;
        private readonly IOctopusPrincipalInternal octopusPrincipalInternal;
        /// <summary>
        /// Resolved lazily and read only when creating a parent interruption or supplying the
        /// SpaceId for the deployment-condition query.
        /// </summary>
        private readonly Lazy<ISpecificSpacePartition> spacePartition;
        private readonly TagTesterFactory tagTesterFactory;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        /// <summary>
        /// Provides the 2 second wait between interruption polls; task-state polling uses
        /// Task.Delay instead.
        /// </summary>
        private readonly ISleep sleep;
        private readonly IIdAllocator idAllocator;
        private readonly IMediator mediator;

        public DeployReleaseActionHandler(ITaskContext task, IClock clock, IOctopusPrincipalLoader principalLoader, IThrottledClusterWideMutex throttledClusterWideMutex,
            IOctopusPrincipalInternal octopusPrincipalInternal, Lazy<ISpecificSpacePartition> spacePartition, TagTesterFactory tagTesterFactory, IUnitOfWorkExecutor unitOfWorkExecutor,
            ISleep sleep, IIdAllocator idAllocator, IMediator mediator)
        {
            this.task = task;
            this.clock = clock;
            this.principalLoader = principalLoader;
            this.throttledClusterWideMutex = throttledClusterWideMutex;
            this.octopusPrincipalInternal = octopusPrincipalInternal;
            this.spacePartition = spacePartition;
            this.tagTesterFactory = tagTesterFactory;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.sleep = sleep;
            this.idAllocator = idAllocator;
            this.mediator = mediator;
        }

        /// <summary>
        /// Server-level run with no machine, so the child deployment keeps the parent's specific
        /// and excluded machine lists.
        /// </summary>
        public async Task Execute(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await Execute(command, null, taskLog, cancellationToken);
        }

        public async Task Execute(ActionCommand command, ExecutionsDeploymentTarget machine, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Evaluates every action variable, sensitive values included; the result supplies the
            // project id, release version, deployment condition and the variables to inject.
            var taskVariables = command.DangerousSensitiveValueExposingEvaluateVariables(tagTesterFactory);
            var projectId = taskVariables.Get(SpecialVariables.Action.DeployRelease.ProjectId);
            var version = taskVariables.Get(SpecialVariables.Action.Package.PackageVersion);

            var project = await GetProjectById(projectId, cancellationToken);
            var environment = await GetEnvironmentById(command.Deployment.EnvironmentId, cancellationToken);
            // Throws when the project has no release whose version string matches exactly.
            var release = await GetReleaseFromProjectAndVersion(project, version, cancellationToken);

            var tenantId = command.Deployment.TenantId;
            // A tenant is loaded only when the parent deployment is tenanted; otherwise the mode
            // is Untenanted without further checks.
            var tenant = tenantId != null ? await GetTenantById(tenantId, cancellationToken) : null;

            var isChildTenanted = false;
            var projectDeploymentMode = tenant != null ? DetermineTenantedDeploymentMode(project, tenant, environment, taskLog) : ProjectDeploymentMode.Untenanted;
            if (projectDeploymentMode == ProjectDeploymentMode.Skip)
            {
                command.SetActionSkipStatus(command.Action.Name);
                return;
            }

            // A tenanted parent deploying an untenanted child clears tenantId, so the condition
            // query and the new child deployment are both untenanted, and isChildTenanted switches
            // on the cluster-wide lock below.
            if (tenantId != null && projectDeploymentMode == ProjectDeploymentMode.Untenanted)
            {
                isChildTenanted = true;
                tenantId = null;
            }

            // Identifies the untenanted child target for locking, e.g. environment
            // "Environments-1", project "Projects-2" and version "1.0.0" give
            // "/Environments-1/Projects-2/1.0.0".
            var childDeploymentKey = $"/{command.Deployment.EnvironmentId}/{project.Id}/{version}";
            var releaseDescription = $"release {release.Version} of project '{project.Name}'";
            Deployment deployment;
            // Several tenanted parents can each reach the same untenanted child; holding the lock
            // across the condition check and creation serializes them, so a later parent's
            // condition query can see the deployment an earlier one queued. The lock is acquired
            // with CancellationToken.None, and DummyDisposable lets the same using block run when
            // no lock is needed.
            using (isChildTenanted
                ? await throttledClusterWideMutex.AcquireAsync("Child deployment check: " + childDeploymentKey, "Another tenanted deployment is running this", CancellationToken.None, taskLog)
                : new DummyDisposable())
            {
                if (command.Action.Context.ContainsKey(InterruptionIdKey))
                {
                    // This is a retry of the deploy step after an interruption
                    taskLog.Verbose("Retrying deployment after interruption for " + releaseDescription);
                    deployment = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                    {
                        // Requires DeploymentIdKey to have been stored by the earlier run that
                        // created the child deployment.
                        return await queryExecutor.LoadRequiredAsync<Deployment, DeploymentId>(command.Action.Context[DeploymentIdKey].ToDeploymentId(), ct);
                    }, cancellationToken, nameof(Execute));
                }
                else
                {
                    // This is the original run of the deploy step (i.e. NOT a retry after an interruption)

                    // First check the deployment condition is satisfied (i.e. we should do a deployment)
                    if (!await CheckIfWeShouldDeploy(taskVariables, version, project, command.Deployment.EnvironmentId, tenantId, taskLog, cancellationToken))
                    {
                        // Recorded before returning so Resume later treats this step as having
                        // nothing to wait for.
                        command.Action.Context[ShouldDeployKey] = bool.FalseString;
                        return;
                    }
                    command.Action.Context[ShouldDeployKey] = bool.TrueString;
                    // GetRaw returns the unevaluated JSON object of name/value pairs; a null or
                    // empty value yields an empty dictionary rather than a deserialization error.
                    var rawVariables = taskVariables.GetRaw(SpecialVariables.Action.DeployRelease.Variables);
                    var variablesToInject = string.IsNullOrEmpty(rawVariables)
                        ? new ConcurrentDictionary<string, string>()
                        : JsonConvert.DeserializeObject<ConcurrentDictionary<string, string>>(rawVariables);

                    // Evaluate each variable value in case it refers to other variables
                    foreach (var name in variablesToInject.Keys)
                    {
                        // Writing back while enumerating Keys works because
                        // ConcurrentDictionary.Keys returns a snapshot collection.
                        variablesToInject[name] = taskVariables.Evaluate(variablesToInject[name]);
                    }
                    // Set after evaluation, so it overrides any user-supplied variable of the same
                    // name.
                    variablesToInject[SpecialVariables.Action.DeployRelease.IsChildDeployment] = "true";

                    // Joins the comma-separated machine list from the variable with the parent's
                    // SpecificMachineIds without removing duplicates, e.g. "Machines-1,Machines-2"
                    // plus ["Machines-3"] gives three entries; the variable is injected only when
                    // the combined list is non-empty.
                    var specificMachines = taskVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines, ',')
                        .Concat(command.Deployment.SpecificMachineIds).ToList();
                    if (specificMachines.Any())
                        variablesToInject[SpecialVariables.Deployment.SpecificMachines] = new ReferenceCollection(specificMachines).ToString();

                    // Each injected pair also becomes a non-sensitive variable declaration
                    // carrying the same scope specification; the Select is deferred until
                    // CreateChildDeployment enumerates it.
                    var scopedVariablesToInject = variablesToInject.Select(v => new VariableDeclaration(v.Key, v.Value, isSensitive: false,
                        new ScopeSpecification(ScopeField.EnvironmentId, new ScopeValue(true.ToString()))));

                    // Copies the parent's deployment options onto the child; TenantId is the
                    // possibly cleared value, SkipActions is empty and SpaceId comes from the
                    // release.
                    var deploymentResource = new DeploymentResource
                    {
                        ReleaseId = release.Id,
                        EnvironmentId = command.Deployment.EnvironmentId,
                        TenantId = tenantId,
                        ForcePackageDownload = command.Deployment.ForcePackageDownload,
                        ForcePackageRedeployment = command.Deployment.ForcePackageRedeployment,
                        FailTargetDiscovery = command.Deployment.FailTargetDiscovery,
                        DebugMode = new DebugModeValue(command.Deployment.DebugMode.ToString()),
                        SkipActions = new ReferenceCollection(),
                        SpecificMachineIds = command.Deployment.SpecificMachineIds,
                        ExcludedMachineIds = command.Deployment.ExcludedMachineIds,
                        UseGuidedFailure = command.Deployment.UseGuidedFailure,
                        SpaceId = release.SpaceId
                    };
                    // In a per-target run the child is limited to exactly this machine with no
                    // exclusions, replacing the lists copied from the parent.
                    if (machine!= null)
                    {
                        deploymentResource.SpecificMachineIds = new ReferenceCollection(machine.Id);
                        deploymentResource.ExcludedMachineIds = new ReferenceCollection();
                        taskLog.Verbose($"Creating deployment for {releaseDescription} to machine '{machine.Name}'");    
                    }
                    else
                    {
                        taskLog.Verbose("Creating deployment for " + releaseDescription);
                    }
                    
                    // The system user id is matched case-insensitively and the system user is
                    // returned directly instead of being loaded from storage.
                    var user = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                    {
                        return command.Deployment.DeployedById.Equals(User.SystemUser.Id.Value,
                            StringComparison.OrdinalIgnoreCase)
                            ? User.SystemUser
                            : await queryExecutor.LoadRequiredAsync<User, UserId>(command.Deployment.DeployedById.ToUserId(), ct);
                    }, cancellationToken, nameof(Execute));
                    
                    // The system user runs under the internal principal; any other user's
                    // principal is loaded so the child deployment is created through
                    // queryExecutor.As with that identity.
                    var principal = user.Id.Equals(User.SystemUser.Id)
                        ? octopusPrincipalInternal
                        : await principalLoader.GetPrincipalForUser(user, AuthenticationSourceDescriptor.None("DeployReleaseActionHandler"), cancellationToken);
                    
                    deployment = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, IDeploymentCreator deploymentCreator, CancellationToken ct) =>
                    {
                        // The parent task id links the child to this task, and the
                        // prompted-variable provider supplies values from variablesToInject
                        // matched by variable name.
                        return await deploymentCreator.CreateChildDeployment(command.Deployment.TaskId.ToServerTaskId(), deploymentResource, clock.GetUtcTime(), false, queryExecutor.As(principal), user, new OverridenValuesPromptedVariableValueProvider(variablesToInject, v => v.Name),
                            ct, scopedVariablesToInject);
                    }, cancellationToken, nameof(Execute));

                    taskLog.Info($"Deploying {releaseDescription}. [View deployment]({WebUrlResolver.ResolveDeploymentWebUrl(deployment.SpaceId, deployment.Id)})");
                }

                // Saved after both paths so the context always points at the current child
                // deployment when polling starts.
                command.Action.Context[ChildTaskIdKey] = deployment.TaskId;
                command.Action.Context[DeploymentIdKey] = deployment.Id.ToString();
                command.Action.Context[ReleaseDescriptionKey] = releaseDescription;
            }

            // Polling runs outside the lock, so the lock covers only the decision to create the
            // child and its creation.
            try
            {
                // Polls child task until it's complete
                await PollTaskUntilComplete(command, deployment.Id, deployment.TaskId, releaseDescription, taskLog, cancellationToken);
            }
            finally
            {
                // Always capture whatever success outputs are available, even if the deploy failed.
                // This would allow you to do stuff like send Slack notifications for failed deploys.
                await CaptureOutputVariables(command, deployment, taskLog, cancellationToken);
            }
        }

        /// <summary>
        /// Checks in order: a project that cannot do tenanted deployments is Untenanted; a tenant
        /// connected to this project and environment is Tenanted; otherwise the project's tenanted
        /// mode decides between Untenanted and Skip, and any other mode value reaches the
        /// exception.
        /// </summary>
        internal static ProjectDeploymentMode DetermineTenantedDeploymentMode(Project project, Tenant tenant, DeploymentEnvironmentBase environment, ITaskLog taskLog)
        {
            if (!project.CanPerformTenantedDeployments())
            {
                return ProjectDeploymentMode.Untenanted;
            }
            if (tenant.IsConnected(project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId()))
            {
                return ProjectDeploymentMode.Tenanted;
            }
            switch (project.TenantedDeploymentMode)
            {
                case TenantedDeploymentMode.TenantedOrUntenanted:
                    taskLog.Info($"Project will be deployed untenanted, as tenant '{tenant.Name}' is not connected to environment '{environment.Name}' for project '{project.Name}'");
                    return ProjectDeploymentMode.Untenanted;

                case TenantedDeploymentMode.Tenanted:
                    // Written under the skipped-progress log category so the step shows as skipped
                    // rather than failed.
                    taskLog.Write(Octopus.Diagnostics.LogCategory.ServerTaskChildProgressSkipped, $"Skipped, as tenant '{tenant.Name}' is not connected to environment '{environment.Name}' for project '{project.Name}'");
                    return ProjectDeploymentMode.Skip;
            }
            throw new Exception($"Unexpected tenanted deployment mode: {project.TenantedDeploymentMode}");
        }

        /// <summary>
        /// Skip makes Execute mark the action skipped and return before any lock, condition check
        /// or deployment.
        /// </summary>
        internal enum ProjectDeploymentMode
        {
            Untenanted,
            Tenanted,
            Skip
        }

        /// <summary>
        /// Each pass loads the child task and its pending-interruption flag in one unit of work.
        /// Failed, Canceled and TimedOut throw, Success logs and leaves the loop, and any other
        /// state waits 2 seconds and reloads.
        /// </summary>
        async Task PollTaskUntilComplete(ActionCommand command, DeploymentId deploymentId, string taskId, string releaseDescription, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            while (true)
            {
                var (serverTask, hasPendingInterruptions) = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                {
                    var serverTask = await queryExecutor.LoadRequiredAsync<ServerTask>(taskId, ct);
                    var hasPendingInterruptions = await InterruptionsForServerTaskHelper.DoesServerTaskHavePendingInterruptions(queryExecutor, taskId, cancellationToken);
                    return (serverTask, hasPendingInterruptions);
                }, cancellationToken, nameof(PollTaskUntilComplete));

                // After the interruption wait, the switch still sees the state loaded before
                // waiting, which was active, so the loop falls to the default case and reloads the
                // task.
                if (hasPendingInterruptions && serverTask.State.IsActive())
                {
                    taskLog.Info($"Deployment of {releaseDescription} is paused for manual intervention");
                    // Create a linked interruption in the parent and wait for that interruption to complete
                    var interruption = await CreateInterruption(command, releaseDescription, deploymentId, serverTask.Id, taskLog, cancellationToken);
                    await PollUntilChildInterruptionCompleted(interruption.Id, serverTask.Id, taskLog, cancellationToken);
                }
                switch (serverTask.State)
                {
                    case ServerTaskState.Failed:
                        // These exceptions propagate through Execute's finally block, so output
                        // variables are still captured before the step fails.
                        throw new ActivityFailedException($"Deployment of {releaseDescription} failed. See the deployment task log for details.");
                    case ServerTaskState.Canceled:
                        throw new ActivityFailedException($"Deployment of {releaseDescription} was canceled. See the deployment task log for details.");
                    case ServerTaskState.TimedOut:
                        throw new ActivityFailedException($"Deployment of {releaseDescription} timed out. See the deployment task log for details.");
                    case ServerTaskState.Success:
                        // A successful child that logged warnings or errors is reported as a
                        // warning on the parent rather than failing it.
                        if (serverTask.HasWarningsOrErrors)
                        {
                            taskLog.WarnFormat("Deployment of {0} completed successfully (with warnings)", releaseDescription);
                        }
                        else
                        {
                            taskLog.InfoFormat("Deployment of {0} completed successfully", releaseDescription);
                        }
                        break;
                    default:
                        // Cancellation during the delay throws TaskCanceledException and ends
                        // polling.
                        await Task.Delay(2000, cancellationToken);
                        continue;
                }

                // Reached only from the Success case, since every other state either throws or
                // continues.
                break;
            }
        }

        // Captures output variables defined by any steps running in the child deployment that
        // were marked for output and sets output variables with those names in this parent deployment.
        async Task CaptureOutputVariables(ActionCommand command, Deployment deployment, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Loads the child's manifest variable set and rewrites each output variable name into
            // the parent's form, e.g. an action index A, machine index M and name Url give
            // "Deployment[A][M].Url", or "Deployment[A].Url" when no machine index is present.
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                var variableSet = await queryExecutor.LoadRequiredAsync<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(deployment.ManifestVariableSetId), ct);
                var childVariables = variableSet.Variables;
                var childVariablesDict = childVariables.ToDictionary();

                var newVariables = new Dictionary<string, OutputVariable>();
                foreach (var variable in childVariables.Where(v => SpecialVariables.IsOutputVariable(v.Name)))
                {
                    var name = variable.Name;
                    var actionIndex = SpecialVariables.GetActionVariableIndex(name);
                    var machineIndex = SpecialVariables.GetOutputVariableMachineIndex(name);
                    var outputVariableName = SpecialVariables.GetOutputVariableName(name);
                    var outputVariableNameInServerTaskDetails = String.IsNullOrEmpty(machineIndex)
                        ? $"Deployment[{actionIndex}].{outputVariableName}"
                        : $"Deployment[{actionIndex}][{machineIndex}].{outputVariableName}";

                    // Keyed by the rewritten name, so two child variables mapping to the same name
                    // leave only the later one; the sensitivity flag is carried over.
                    newVariables[outputVariableNameInServerTaskDetails] = new OutputVariable(outputVariableNameInServerTaskDetails, childVariablesDict.Get(name), variable.IsSensitive);
                }

                // StoreOutputVariables returns its failure instead of throwing; rethrowing it
                // inside Execute's finally block replaces any exception already raised by polling.
                var storeException = command.StoreOutputVariables(newVariables.Values, tagTesterFactory, taskLog);
                if (storeException != null)
                    throw storeException;
            }, cancellationToken, nameof(CaptureOutputVariables));
        }

        /// <summary>
        /// Allocates an id and builds a manual-intervention interruption on this parent task. It
        /// publishes a WaitingForManualIntervention event, inserts the interruption and links every
        /// pending child interruption back to it in the same unit of work.
        /// </summary>
        async Task<Interruption> CreateInterruption(ActionCommand command, string releaseDescription, DeploymentId deploymentId, string childTaskId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var interruptionId = await idAllocator.AllocateIdAsync<Interruption, string>(cancellationToken);
            var spaceId = spacePartition.Value.GetSpaceId<Interruption>();
            // Create a parent interruption so others know this deployment is paused for manual intervention (in a child deployment)
            var parentTaskInterruption = new Interruption(spaceId, interruptionId, command.Action.Name, Octopus.Core.Resources.InterruptionType.ManualIntervention, taskLog.CorrelationId, task.TaskId, false);
            // Related documents are the parent deployment, its task, project, environment and,
            // when present, tenant, all added before the special references are denormalized.
            parentTaskInterruption.RelatedDocumentIds.Add(command.Deployment.Id.ToString());
            parentTaskInterruption.RelatedDocumentIds.Add(command.Deployment.TaskId);
            parentTaskInterruption.RelatedDocumentIds.Add(command.Deployment.ProjectId.Value);
            parentTaskInterruption.RelatedDocumentIds.Add(command.Deployment.EnvironmentId.Value);
            // Makes PollUntilChildInterruptionCompleted look for a child interruption linked back
            // to this one before treating the wait as complete.
            parentTaskInterruption.IsLinkedToOtherInterruption = true;
            if (command.Deployment.TenantId != null)
            {
                parentTaskInterruption.RelatedDocumentIds.Add(command.Deployment.TenantId.Value);
            }
            parentTaskInterruption.DenormalizeSpecialRelatedDocumentReferences();
            var deploymentUrl = WebUrlResolver.ResolveDeploymentWebUrl(spaceId, deploymentId);

            var instructions = $"Child deployment of [{releaseDescription}]({deploymentUrl}) requires manual intervention";
            parentTaskInterruption.Form.AddElement("Instructions", new Paragraph(instructions, resolveLinks: true));
            
            // The event names the parent deployment and is published before the interruption is
            // stored.
            await mediator.Publish(new DeploymentEvent(DeploymentEventType.WaitingForManualIntervention,
                    command.Deployment.Id.ToDeploymentId(),
                    taskLog.CorrelationId.ToCorrelationId()),
                cancellationToken);

            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                await queryExecutor.InsertAsync(parentTaskInterruption, ct);
                var childInterruptions = await queryExecutor.Query<Interruption>()
                    .Where(i => i.TaskId == childTaskId && i.Status == InterruptionStatus.Pending)
                    .ToListAsync(ct);

                foreach (var childInterruption in childInterruptions)
                {
                    // The parent id stored here is what PollUntilChildInterruptionCompleted
                    // matches on to find the child interruption it must wait for.
                    childInterruption.LinkedInterruptionIds.Add(parentTaskInterruption.Id);
                    queryExecutor.Update(childInterruption);
                }

                // The parent interruption is still inserted and returned when no pending child
                // interruption exists.
                if (!childInterruptions.Any())
                    taskLog.Verbose("Parent task does not have pending interruptions as no pending child task interruptions were found");
            }, cancellationToken, nameof(CreateInterruption));

            return parentTaskInterruption;
        }

        async Task<Project> GetProjectById(string projectId, CancellationToken cancellationToken) =>
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                return await queryExecutor.LoadRequiredAsync<Project>(projectId, ct);
            }, cancellationToken, nameof(GetProjectById));

        async Task<Tenant> GetTenantById(TenantId tenantId, CancellationToken cancellationToken) =>
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                return await queryExecutor.LoadRequiredAsync<Tenant>(tenantId.Value, ct);
            }, cancellationToken, nameof(GetTenantById));

        async Task<DeploymentEnvironmentBase> GetEnvironmentById(DeploymentEnvironmentId environmentId, CancellationToken cancellationToken) =>
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                return await queryExecutor.LoadRequiredAsync<DeploymentEnvironmentBase>(environmentId.Value, ct);
            }, cancellationToken, nameof(GetEnvironmentById));

        async Task<Release> GetReleaseFromProjectAndVersion(Project project, string version, CancellationToken cancellationToken) =>
            await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                // Matches the exact version string within the project and takes the first row, so
                // no version normalization takes place.
                var release = await queryExecutor.Query<Release>().Where(r =>r.Version == version && r.ProjectId == project.Id.ToProjectId()).FirstOrDefaultAsync(ct);
                if (release is null)
                {
                    throw new Exception($"Unable to load Release with version {version}");
                }

                return release;
            }, cancellationToken, nameof(GetReleaseFromProjectAndVersion));

        /// <summary>
        /// Returns true without a query when the condition is Always, its default. Otherwise it
        /// finds the most relevant deployment of the same project, environment and tenant whose
        /// task is Queued, Executing or Success, and compares that release's version with the
        /// requested one.
        /// </summary>
        async Task<bool> CheckIfWeShouldDeploy(VariableDictionary variables, string version, Project project, DeploymentEnvironmentId environmentId, TenantId tenantId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var condition = variables.Get(SpecialVariables.Action.DeployRelease.DeploymentCondition, SpecialVariables.Action.DeployRelease.DeploymentConditionValue.Always);
            if (condition == SpecialVariables.Action.DeployRelease.DeploymentConditionValue.Always)
                return true;

            return await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                // SQL comparisons with NULL never match, so an untenanted check needs IS NULL
                // instead of "= @TenantId".
                var tenantClause = tenantId != null ? "= @TenantId" : "IS NULL";
                var query =
                    $@"SELECT TOP 1 r.Version
FROM   (SELECT * FROM Deployment WHERE SpaceId = @SpaceId AND ProjectId = @ProjectId AND EnvironmentId = @EnvironmentId AND TenantId {tenantClause}) AS d
        INNER JOIN (SELECT * FROM ServerTask WHERE SpaceId = @SpaceId AND State IN ('Success', 'Queued', 'Executing')) AS t
                ON t.Id = d.TaskId
        INNER JOIN (SELECT * FROM Release WHERE SpaceId = @SpaceId) AS r
				ON r.Id = d.ReleaseId
ORDER BY
	CASE t.State
		WHEN 'Queued' THEN 1
		WHEN 'Executing' THEN 2
		WHEN 'Success' THEN 3
	END, t.CompletedTime DESC, t.QueueTime DESC";

                var parameterValues = new CommandParameterValues
                {
                    { "EnvironmentId", environmentId.Value },
                    { "ProjectId", project.Id },
                    { "TenantId", tenantId },
                    { "SpaceId", spacePartition.Value.GetSpaceId<Deployment>().Value }
                };

                // Returns null when no qualifying deployment exists.
                var queryResult = await queryExecutor.DbContext.Database.ExecuteScalarAsync<string>(query, ct, parameterValues);

                // Deploys unless the strings are equal, e.g. current "1.2.0" and requested "1.2.0"
                // skip, while "1.2.1" or no current deployment deploy.
                if (condition == SpecialVariables.Action.DeployRelease.DeploymentConditionValue.IfNotCurrentVersion)
                {
                    if (queryResult != version)
                    {
                        return true;
                    }

                    taskLog.Info($"The project {project.Name} will not be deployed because the requested release version ({version}) is currently deployed to or queued for this environment.");
                    return false;
                }

                // Deploys when either version cannot be parsed, or when no current deployment
                // exists. Otherwise it deploys only when the requested version is strictly
                // greater, e.g. 1.10.0 over 1.2.0 deploys, and 1.2.0 over 1.2.0 is skipped.
                if (condition == SpecialVariables.Action.DeployRelease.DeploymentConditionValue.IfNewer)
                {
                    var queryResultVersion = VersionFactory.TryCreateOctopusVersion(queryResult);
                    if (queryResultVersion == null)
                    {
                        return true;
                    }

                    var variableVersion = VersionFactory.TryCreateOctopusVersion(version);
                    if (variableVersion == null)
                    {
                        return true;
                    }

                    if (variableVersion.CompareTo(queryResultVersion) > 0)
                    {
                        return true;
                    }

                    taskLog.Info($"The project {project.Name} will not be deployed because the requested release version ({variableVersion}) is not higher than the currently deployed or queued version ({queryResultVersion}).");
                    return false;
                }

                // Any condition value other than the three handled ones deploys.
                return true;
            }, cancellationToken, nameof(CheckIfWeShouldDeploy));
        }

        /// <summary>
        /// Sleeps 2 seconds before each check. The wait continues while the parent interruption is
        /// pending, and ends if the child task is canceled or cancelling, the parent interruption
        /// is not linked, or no child interruption links back to it. Otherwise it ends once the
        /// linked child interruption is no longer pending.
        /// </summary>
        async Task PollUntilChildInterruptionCompleted(string interruptionId, string childTaskId, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var pollCount = 0;
            while (true)
            {
                pollCount++;

                await sleep.ForAsync(TimeSpan.FromSeconds(2), cancellationToken);
                // Checked again after the sleep so a cancellation is honored even if the sleep
                // returns normally.
                cancellationToken.ThrowIfCancellationRequested();

                var isComplete = await unitOfWorkExecutor.Execute(async (IDocumentStore<Interruption, string> interruptionDocumentStore, IDocumentStore<ServerTask, string> serverTaskDocumentStore, CancellationToken ct) =>
                {
                    // pollCount is captured by the lambda, so resetting it here resets the outer
                    // counter; the progress message appears once every 30 polls, about a minute of
                    // sleeping.
                    if (pollCount >= 30)
                    {
                        taskLog.Verbose($"Polling until the pending interruption on child task [{childTaskId}](~/app#/tasks/{childTaskId}) is resolved.");
                        pollCount = 0;
                    }

                    var interruption = await interruptionDocumentStore.GetAsync(interruptionId, ct);
                    if (interruption.IsPending)
                        return false;

                    var serverTask = await serverTaskDocumentStore.GetAsync(childTaskId, ct);
                    if (serverTask.State == ServerTaskState.Canceled || serverTask.State == ServerTaskState.Cancelling)
                    {
                        // This is the child deployment task (not the parent DeployRelease task)
                        taskLog.Warn("Child task was cancelled");
                        return true;
                    }

                    if (!interruption.IsLinkedToOtherInterruption)
                        return true;

                    var childInterruptions = await interruptionDocumentStore.Query()
                        .Where(x => x.TaskId == childTaskId)
                        .ToListAsync(ct);

                    // The match uses any linked ID of each child interruption. If no child
                    // interruption matches, there is nothing further to wait for.
                    var matchingInterruption = childInterruptions.FirstOrDefault(x => x.LinkedInterruptionIds.Contains(interruptionId));
                    if (matchingInterruption == null)
                        return true;

                    // Guidance feedback from the child interruption is logged on every poll that
                    // reaches this point.
                    foreach (var guidance in matchingInterruption.GetGuidance().feedback)
                    {
                        taskLog.Info(guidance);
                    }

                    return !matchingInterruption.IsPending;
                }, cancellationToken, nameof(PollUntilChildInterruptionCompleted));

                if (isComplete)
                    break;
            }
        }

        /// <summary>
        /// Resumption depends only on the interruption key being present in the action context.
        /// </summary>
        public async Task<bool> ShouldResume(ActionCommand command, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return command.Action.Context.ContainsKey(InterruptionIdKey);
        }

        public async Task Resume(ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // A missing key or FalseString means no child deployment was created, so there is
            // nothing to wait for.
            if (!command.Action.Context.TryGetValue(ShouldDeployKey, out var shouldDeploy) || shouldDeploy == bool.FalseString)
            {
                return;
            }

            var childTaskId = command.Action.Context[ChildTaskIdKey];
            var deploymentId = command.Action.Context[DeploymentIdKey].ToDeploymentId();
            var releaseDescription = command.Action.Context[ReleaseDescriptionKey];

            // Unlike Execute, output variables are captured here only when polling returns without
            // throwing.
            await PollTaskUntilComplete(command, deploymentId, childTaskId, releaseDescription, taskLog, cancellationToken);

            var deployment = await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
            {
                return await queryExecutor.LoadRequiredAsync<Deployment, DeploymentId>(deploymentId, ct);
            }, cancellationToken, nameof(Resume));
            await CaptureOutputVariables(command, deployment, taskLog, cancellationToken);
        }
        /// <summary>
        /// No-op disposable used in place of the cluster-wide lock when the child deployment does
        /// not need one.
        /// </summary>
        private class DummyDisposable : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
