/*
 * Builds the execution plan for a runbook run from its stored documents. It loads the run and its
 * frozen runbook process, rewrites step-package steps together with the manifest variables, then
 * gathers the project, optional tenant, environment, per-action custom properties and a
 * connectivity policy. It hands all of these, with the run's execution state, to
 * ExecutionPlanFactory. The process object is changed in place, so every later read of its steps
 * sees the transformed steps.
 */
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Connectivity;
using DeploymentManifest = CalvaDor.ExecutionsV2.Model.DeploymentManifest;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.StepPackages;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class RunbookRunPlanService(IDocumentStore<Project, string> projectDocumentStore,
    IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore, IDocumentStore<RunbookRun, string> runbookRunDocumentStore, IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore, IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore, IDocumentStore<Tenant, string> tenantDocumentStore, IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
    IStepPackageInputSchemaQuery stepPackageInputSchemaQuery,
    TagTesterFactory tagTesterFactory,
    IStepPackageProcessTransformer stepPackageProcessTransformer, ActionCustomPropertiesLoaderRegistry actionCustomPropertiesLoaderRegistry)
    : ExecutionPlanService<RunbookRun, string>(variableSetDocumentStore), IRunbookRunPlanService
{
    /// <summary>
    /// Label for this execution kind, supplied to the ExecutionPlanService base class.
    /// </summary>
    protected override string ExecutionTypeName => "runbook run";

    public async Task<ExecutionPlan> CreateOrResumePlan(string runbookRunId, ITaskLog taskLog, IExecutionCancellation executionCancellation)
    {
        var run = await runbookRunDocumentStore.GetAsync(runbookRunId, executionCancellation.OperationCancellationToken);

        // The process is loaded by the run's FrozenRunbookProcessId rather than through the
        // runbook document.
        var process = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(run.FrozenRunbookProcessId), executionCancellation.OperationCancellationToken);

        var manifestVariables = await LoadManifestVariables(run, executionCancellation);

        // The transformer returns both rewritten steps and a variable set; the transformed
        // variables, not the manifest variables, feed the manifest and the process mapping below.
        var (steps, transformedVariables) = await stepPackageProcessTransformer.TransformStepPackageSteps(process.GetResolvedSteps(), manifestVariables, taskLog, executionCancellation.OperationCancellationToken);

        // The steps must be replaced before any further reads of the process: the git source
        // reference paths, the custom-property loop and MapFromIProcessToExecutionProcess all read
        // this process and would otherwise see the untransformed steps.
        process.ClearSteps();
        process.AddSteps(steps);

        var project = await projectDocumentStore.GetAsync(run.ProjectId.Value, executionCancellation.OperationCancellationToken);
        // Runs without a tenant skip the lookup, and a null tenant is then passed on to the
        // manifest, the tag tester and the plan.
        var tenant = run.TenantId is null ? null : await tenantDocumentStore.GetAsync(run.TenantId.Value, executionCancellation.OperationCancellationToken);
        var environment = await environmentDocumentStore.GetAsync(run.EnvironmentId.Value, executionCancellation.OperationCancellationToken);

        // With no tenant, the manifest gets an empty tag collection instead of null.
        var manifest = new DeploymentManifest(
                transformedVariables,
                run.ProjectId,
                run.EnvironmentId,
                null,
                run.TenantId,
                tenant?.GetTenantTags().ToReferenceCollection() ?? new ReferenceCollection()
        );

        var state = LoadOrCreateDeploymentState(run);

        var execution = MapFromRunbookRunToExecution.Map(run);

        var gitSourceReferencePaths = process.GetResolvedGitSourceReferencePaths(stepPackageInputSchemaQuery);

        // Keyed by deployment action id; action types with no registered loader get no entry, and
        // an action id seen twice keeps the last loaded value.
        var actionCustomPropertiesDtos = new Dictionary<DeploymentActionId, ExecutionActionCustomPropertiesDto>();
        foreach (var action in process.GetAllResolvedActions())
        {
            var loader = actionCustomPropertiesLoaderRegistry.Get(action.ActionType);
            if (loader != null)
            {
                actionCustomPropertiesDtos[action.Id.ToDeploymentActionId()] = await loader.Load(run.SpaceId, run.ProjectId, run.EnvironmentId, run.TenantId, executionCancellation.OperationCancellationToken);
            }
        }

        var executionProcess = MapFromIProcessToExecutionProcess.Map(
            process,
            gitSourceReferencePaths,
            tagTesterFactory,
            await tagTesterFactory.TenantTagTesterForAsync(executionCancellation.OperationCancellationToken, TenantMapper.Map(tenant)),
            execution.SkipActions.ToArray(),
            environment,
            transformedVariables,
            actionCustomPropertiesDtos,
            null
        );
        // A policy stored on the run takes precedence over the runbook's; see
        // GetConnectivityPolicy.
        var connectivityPolicy = MapFromDeploymentConnectivityPolicyToExecutionsDeploymentConnectivityPolicy.Map(await GetConnectivityPolicy(run, executionCancellation));

        var executionEnvironment = ExecutionEnvironmentMapper.Map(environment);

        return ExecutionPlanFactory.Create(
            execution,
            executionProcess,
            state,
            manifest,
            TenantMapper.Map(tenant),
            tenant?.Name,
            executionEnvironment,
            connectivityPolicy : connectivityPolicy,
            projectId : project.Id.ToProjectId());
    }

    /// <summary>
    /// Returns the connectivity policy stored on the run when it is present; only when it is absent
    /// does it load the runbook by the run's RunbookId and return that runbook's policy, which
    /// costs one extra document read.
    /// </summary>
    private async Task<DeploymentConnectivityPolicy> GetConnectivityPolicy(RunbookRun runbookRun, IExecutionCancellation executionCancellation)
    {
        if (runbookRun.ConnectivityPolicy != null) return runbookRun.ConnectivityPolicy;

        var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(runbookRun.RunbookId), executionCancellation.OperationCancellationToken);
        return runbook.ConnectivityPolicy;
    }
}
