/*
 * Wraps one deployment's run: the static ExecutionProcess, the mutable DeploymentState holding the
 * planned and current step queues, and the DeploymentManifest whose variables carry status and
 * error results. Callers add steps to State.PlannedSteps through AddSteps, RetentionRequired and
 * AddCollectOfflineDropAsArtifactStepIfRequired, and advance through State.MoveNext. Outcomes are
 * written back as step and action status codes and special variables in the Manifest. Machine
 * exclusion and target selection share one variable: RemoveMachineFromDeployment appends to
 * AutomaticallyExcludedMachines, which CreateDeploymentTargetCriteria later reads back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class ExecutionPlan
{
    /// <summary>
    /// These ids mark the steps the plan builds itself; RetentionProcessingStepId and
    /// CollectOfflineDropsAsArtifactStepId are set on the steps that RetentionRequired and
    /// AddCollectOfflineDropAsArtifactStepIfRequired create.
    /// </summary>
    public const string AcquirePackagesStepId = "Octopus.AcquirePackages";
    public const string RetentionProcessingStepId = "Octopus.RetentionProcessing";
    public const string CollectOfflineDropsAsArtifactStepId = "Octopus.OfflineDropArtifacts";
    public const string ReleasePackageLocksStepId = "Octopus.ReleasePackageLocks";

    public ExecutionPlan(
        IExecution execution,
        ExecutionProcess process,
        DeploymentState state,
        DeploymentManifest manifest,
        TenantTags tenant,
        string tenantName,
        ExecutionEnvironment environment,
        DeploymentConnectivityPolicy connectivityPolicy,
        ProjectId projectId,
        SyncRoot sync,
        string label)
    {
        Execution = execution;
        Process = process;
        State = state;
        // Read once, right after State is assigned, so a state that arrives already initialized
        // marks the plan as resumed; a later Initialize call does not change this value.
        WasResumed = State.IsInitialized;
        Manifest = manifest;
        Tenant = tenant;
        TenantName = tenantName;
        Environment = environment;
        ConnectivityPolicy = connectivityPolicy;
        ProjectId = projectId;
        Sync = sync;
        Label = label;
    }

    public ModellingExecutionId ModellingExecutionId => Execution.Id;
    public SyncRoot Sync { get; }
    public string Label { get; }
    public ProjectId ProjectId { get; }
    public DeploymentConnectivityPolicy ConnectivityPolicy { get; }

    public IExecution Execution { get; }
    public ExecutionProcess Process { get; }

    /// <summary>
    /// The derived members marked JsonIgnore only read through State, which is serialized itself,
    /// so writing them again would duplicate data.
    /// </summary>
    [JsonIgnore] public IList<PlannedStep> CurrentSteps => State.CurrentSteps;
    public DeploymentState State { get; }
    public DeploymentManifest Manifest { get; }

    public TenantTags Tenant { get; }
    public string TenantName { get; }
    public ExecutionEnvironment Environment { get; }
    public bool WasResumed { get; }

    [JsonIgnore] public bool FailureEncountered => State.FailureEncountered;

    [JsonIgnore] public bool IsInitialized => State.IsInitialized;

    public bool MoveNext()
    {
        return State.MoveNext();
    }

    public bool HasCurrentSteps()
    {
        return State.CurrentSteps.Count > 0;
    }

    public bool HasPlannedSteps()
    {
        return State.PlannedSteps.Count > 0;
    }

    /// <summary>
    /// ToArray returns a snapshot, so a caller can call RemoveCurrentStep on each result without
    /// changing the sequence it is iterating.
    /// </summary>
    public IReadOnlyList<PlannedStep> CurrentStepsWithFailureRunConditions()
    {
        // Only steps whose condition is Failure are returned; steps with other conditions are
        // left out.
        return State.CurrentSteps
            .Where(x => x.Condition == ExecutionStepCondition.Failure)
            .ToArray();
    }

    /// <summary>
    /// Also a snapshot array; an empty queue or no matching condition gives an empty array, not
    /// null.
    /// </summary>
    public IReadOnlyList<PlannedStep> PlannedStepsWithCondition(ExecutionStepCondition condition)
    {
        return State.PlannedSteps
            .Where(x => x.Condition == condition)
            .ToArray();
    }

    public void RemoveCurrentStep(PlannedStep step)
    {
        State.CurrentSteps.Remove(step);
    }

    public void AbandonPlannedSteps(IEnumerable<PlannedStep> abandonedSteps)
    {
        State.Remove(abandonedSteps);
    }

    public void UpdateStepStatusCode(string stepName, StepStatus stepStatus)
    {
        Manifest.UpdateStepStatusCode(stepName, stepStatus);
    }

    public void UpdateActionStatusCode(string actionName, ActionStatus actionStatus)
    {
        Manifest.UpdateActionStatusCode(actionName, actionStatus);
    }

    public void ActionSucceeded(PlannedAction currentAction)
    {
        UpdateActionStatusCode(currentAction.Name, ActionStatus.Succeeded);
    }

    public void Initialize()
    {
        State.IsInitialized = true;
    }

    public IList<ExecutionStep> GetPreAcquisitionSteps()
    {
        return Process.GetPreAcquisitionSteps();
    }

    public IList<ExecutionStep> GetPostAcquisitionSteps()
    {
        return Process.GetPostAcquisitionSteps();
    }

    /// <summary>
    /// An unknown action id makes FindAction return null, which falls through to false.
    /// </summary>
    public bool HasDependencyAction(string actionId)
    {
        return FindAction(actionId)?.IsDependencyAction ?? false;
    }

    public ExecutionAction? FindAction(string actionId)
    {
        return Process.FindAction(actionId);
    }

    /// <summary>
    /// Steps join the end of the queue in argument order; an empty call adds nothing.
    /// </summary>
    public void AddSteps(params PlannedStep[] steps)
    {
        foreach (var step in steps)
        {
            State.PlannedSteps.Enqueue(step);
        }
    }

    /// <summary>
    /// Last() throws on an empty queue, so callers should check HasPlannedSteps first.
    /// </summary>
    public bool LastPlannedStepStartsAfterPrevious()
    {
        return State.PlannedSteps.Last().StartTrigger == ExecutionStepStartTrigger.StartAfterPrevious;
    }

    /// <summary>
    /// Walks the queue backwards from the last step, passing the StartAfterPrevious test as the
    /// stop condition to TakeUntilIncluding, then requires every step taken to allow running
    /// alongside package acquisition.
    /// </summary>
    public bool CanRunPlannedStepsInParallel()
    {
        var stepsThatCanBeRunInParallel = State.PlannedSteps
            .Reverse()
            .TakeUntilIncluding(s => s.StartTrigger == ExecutionStepStartTrigger.StartAfterPrevious)
            .ToImmutableList();

        // The emptiness check matters because All over an empty sequence is true; with nothing
        // planned the answer is false.
        if (stepsThatCanBeRunInParallel.Any())
            return stepsThatCanBeRunInParallel.All(s => s.CanRunInParallelWithPackageAcquisition);

        return false;
    }

    public DeploymentTargetCriteria CreateDeploymentTargetCriteria(IEnumerable<string> roles)
    {
        // Uses the current manifest variables, so machines excluded earlier through
        // RemoveMachineFromDeployment are included in the criteria.
        var variables = Manifest.Variables.ToDictionary();
        return CreateDeploymentTargetCriteria(roles, variables, ConnectivityPolicy);
    }

    /// <summary>
    /// This overload lets callers pass their own variables and connectivity policy instead of this
    /// plan's manifest and policy.
    /// </summary>
    public DeploymentTargetCriteria CreateDeploymentTargetCriteria(
        IEnumerable<string> roles,
        Octostache.VariableDictionary deploymentVariables,
        DeploymentConnectivityPolicy projectConnectivityPolicy)
    {
        var specificMachines = deploymentVariables.GetStrings(SpecialVariables.Deployment.Machines);
        var automaticallyExcludedMachines = deploymentVariables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);
        var includeDisabledMachines = deploymentVariables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines);
        var specificTags = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificTargetTagIds);
        var specificTagNames = deploymentVariables.GetStrings(SpecialVariables.Deployment.SpecificTargetTagNames);
        var excludeUnhealthyTargets = projectConnectivityPolicy.ExcludeUnhealthyTargets;

        // Filters are chained in order: roles, explicitly chosen machines, automatically excluded
        // machines, target tag ids and names, then the enabled filter, which is turned off only
        // when DeployToDisabledMachines is set.
        var deploymentTargetCriteria = new DeploymentTargetCriteria()
            .LimitByRoles(roles)
            .LimitByIncludedDeploymentTargets(specificMachines, ExistingItemsOptions.Union)
            .LimitByExcludedDeploymentTargetsUnlessEmpty(automaticallyExcludedMachines)
            .LimitByIncludedTargetTagIdsUnlessEmpty(specificTags, ExistingItemsOptions.Union)
            .SetIncludedTargetTagNames(specificTagNames)
            .LimitByEnabledDeploymentTargets(!includeDisabledMachines);

        // When the policy excludes unhealthy targets, only the Online and MissingOrUnknown health
        // statuses are passed to the criteria.
        if (excludeUnhealthyTargets)
        {
            deploymentTargetCriteria.LimitByMachineHealthStatus(
                ExecutionsMachineStatus.Online,
                ExecutionsMachineStatus.MissingOrUnknown);
        }

        return deploymentTargetCriteria;
    }

    public void RemoveMachineFromDeployment(Machine machine) => RemoveMachineFromDeployment(machine.Id.ToMachineId());

    public void RemoveMachineFromDeployment(MachineId machineId)
    {
        var automaticallyExcludedMachines =
            new VariableDeclaration(SpecialVariables.Deployment.AutomaticallyExcludedMachines, machineId.Value, isSensitive: false, scope: null);

        // The value is a comma-separated list: a missing or blank existing value becomes just this
        // machine's id, otherwise the id is appended after a comma.
        Manifest.Variables.AddOrUpdate(
            automaticallyExcludedMachines,
            existing => string.IsNullOrWhiteSpace(existing) ? machineId.Value : $"{existing},{machineId}");
    }

    public void SetActionSkipStatus(string actionName)
    {
        Manifest.SetActionSkipStatus(actionName);
    }

    /// <summary>
    /// The status code is set first, then the full original error and the short message are stored
    /// as separate action status variables.
    /// </summary>
    public void ActionFailed(PlannedAction currentAction, KnownExecutionError error)
    {
        UpdateActionStatusCode(currentAction.Name, ActionStatus.Failed);
        Manifest.UpdateActionStatus(currentAction.Name, SpecialVariables.Action.Status.ErrorDetail, error.OriginalErrorAsString);
        Manifest.UpdateActionStatus(currentAction.Name, SpecialVariables.Action.Status.Error, error.Message);
    }

    /// <summary>
    /// Mirrors ActionFailed at step level, writing the Failed code, then the error detail and
    /// message, into step status variables.
    /// </summary>
    public void CompleteFailedStep(PlannedStep currentStep, KnownExecutionError error)
    {
        Manifest.UpdateStepStatusCode(currentStep.Name, StepStatus.Failed);
        Manifest.UpdateStepStatus(currentStep.Name, SpecialVariables.Step.Status.ErrorDetail, error.OriginalErrorAsString);
        Manifest.UpdateStepStatus(currentStep.Name, SpecialVariables.Step.Status.Error, error.Message);
    }

    /// <summary>
    /// Setting the State flag is what FailureEncountered reports; the global variables copy the
    /// failure into the manifest, with ErrorDetail including the stack trace.
    /// </summary>
    public void RecordFailure(KnownExecutionError knownExecutionError)
    {
        State.FailureEncountered = true;
        Manifest.UpdateWithGlobalVariables(new VariableCollection
        {
            { SpecialVariables.FailureEncountered, true.ToString(), false },
            { SpecialVariables.Deployment.Error, knownExecutionError.Message, false },
            { SpecialVariables.Deployment.ErrorDetail, knownExecutionError.PrettyPrint(printStackTrace: true), false }
        });
    }

    /// <summary>
    /// The flag is set before any checks, so it is true on every path, including when the step
    /// lands at the front of the queue.
    /// </summary>
    public void RetentionRequired(CorrelationId taskLogCorrelationId)
    {
        State.IsRetentionStepPlanned = true;

        var retentionStep = new PlannedStep(taskLogCorrelationId)
        {
            StepId = RetentionProcessingStepId,
            Name = "Apply Tentacle Retention Policy",
            Condition = ExecutionStepCondition.Always,
            StartTrigger = ExecutionStepStartTrigger.StartAfterPrevious
        };

        //Nothing has been planned yet, insert the retention step at the front of the planned steps
        if (State.PlannedSteps.Count == 0)
        {
            State.PlannedSteps.Enqueue(retentionStep);
            return;
        }

        // find the last step that contains a package, known as all Content acquisition steps 
        var lastPackageStep = State.PlannedSteps.LastOrDefault(s => s.Actions != null && s.Actions.Any(a => a.IsPackageStep));

        // add the step at the front of the queue or after the last package step
        if (lastPackageStep == null)
        {
            // Queue has no insert-at-front, so a new queue is built with retention first and the
            // old order kept behind it.
            State.PlannedSteps = new Queue<PlannedStep>(new[] { retentionStep }.Concat(State.PlannedSteps));
        }
        else
        {
            var allPlannedSteps = State.PlannedSteps.ToList();
            var index = allPlannedSteps.IndexOf(lastPackageStep);
            // When the last package step is also the last planned step, the retention step is
            // appended to the end instead.
            if (index < allPlannedSteps.Count - 1)
            {
                allPlannedSteps.Insert(index + 1, retentionStep);
            }
            else
            {
                allPlannedSteps.Add(retentionStep);
            }

            // The rebuilt list replaces the queue, keeping every other step in its original order.
            State.PlannedSteps = new Queue<PlannedStep>(allPlannedSteps);
        }
    }

    /// <summary>
    /// Adds the step on every call, appending it to the end of the queue; its
    /// EvenIfFailedOrCancelled condition means it is meant to run after failures and cancellation
    /// too.
    /// </summary>
    public void AddCollectOfflineDropAsArtifactStepIfRequired(CorrelationId taskLogCorrelationId)
    {
        var generateOfflinePackageArtifactsStep = new PlannedStep(taskLogCorrelationId)
        {
            StepId = CollectOfflineDropsAsArtifactStepId,
            Name = "Create Offline Drops as Artifacts",
            Condition = ExecutionStepCondition.EvenIfFailedOrCancelled,
        };
        State.IsOfflineArtifactStepPlanned = true;
        State.PlannedSteps.Enqueue(generateOfflinePackageArtifactsStep);
    }

    /// <summary>
    /// Turns the packages recorded in State into manifest variables; the logger is optional and is
    /// passed through with the execution id.
    /// </summary>
    public void PackagesAcquired(ILogger? logger = null)
    {
        State.AcquiredPackages.ContributeVariables(Manifest.Variables, logger, Execution.Id);
    }

    public void GitDependenciesAcquired()
    {
        // Same pattern as PackagesAcquired for acquired Git resources, but with no logger or
        // execution id.
        State.AcquiredGitResources.ContributeVariables(Manifest.Variables);
    }

    /// <summary>
    /// Both variables are indexed by step name and replaced on each call. The number is formatted
    /// with "n0", so 3 becomes "3", and 1234 becomes "1,234" under a culture that groups digits
    /// with commas.
    /// </summary>
    public void AddStepVariablesToManifest(PlannedStep step, int stepNumber)
    {
        Manifest.ReplaceGlobalVariable(
            SpecialVariables.IndexStepVariableByKey(SpecialVariables.Step.Name, step.Name),
            step.Name, isSensitive: false);
        Manifest.ReplaceGlobalVariable(
            SpecialVariables.IndexStepVariableByKey(SpecialVariables.Step.Number, step.Name),
            $"{stepNumber:n0}", isSensitive: false);
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public partial class SyncRoot(string name)
    {
        /// <summary>
        /// Name is private but marked JsonProperty, so it is still serialized, and it is what
        /// ToString returns.
        /// </summary>
        [JsonProperty]
        string Name { get; } = name;
        
        /// <summary>
        /// The semaphore is runtime-only and is not serialized; starting at (1, 1) lets only one
        /// holder in at a time.
        /// </summary>
        [JsonIgnore]
        public readonly SemaphoreSlim SemaphoreSlim = new(1, 1);

        public override string ToString() => Name;
    }
}
