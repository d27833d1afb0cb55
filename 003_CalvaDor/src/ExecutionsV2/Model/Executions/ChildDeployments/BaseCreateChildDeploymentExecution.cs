/*
 * Base for an execution that asks for a child deployment of another project's release and then
 * records how that request turned out. A subclass calls BuildCreateChildDeploymentCommand to turn
 * the action's evaluated variables and the parent deployment's settings into a
 * CreateChildDeploymentCommand. It later passes the reply event to OnDeploymentCreation. That
 * handler updates ShouldDeploy, ShouldWait and the child's ids on this object and mirrors them
 * into the action's Context under fixed keys. Only a creation-failure reply yields a
 * KnownExecutionError; every other reply, including an unrecognised one, yields null.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAChildDeploymentIsRequested;
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using Octopus.Data.Model;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public abstract class BaseCreateChildDeploymentExecution : CompletableGenericExecution<DeployReleaseActionHandlerExecutionProps>, IMayHaveReleaseMetadata
{
    /// <summary>
    /// Keys under which the outcome is written into the action's Context; the values are strings,
    /// so booleans are stored as bool.TrueString or bool.FalseString.
    /// </summary>
    private const string ShouldDeployKey = "shouldDeploy";
    private const string ChildTaskIdKey = "childTaskId";
    private const string DeploymentIdKey = "deploymentId";
    private const string InterruptionIdKey = "interruptionId";
    private const string ReleaseDescriptionKey = "releaseDescription";

    /// <summary>
    /// ShouldWait starts true and is cleared only when the child is skipped or should not be
    /// deployed.
    /// </summary>
    protected BaseCreateChildDeploymentExecution(Guid id)
    {
        Id = id;
        ShouldWait = true;
    }

    /// <summary>
    /// The parameterless form gives each instance a fresh sequential Guid as its Id.
    /// </summary>
    protected BaseCreateChildDeploymentExecution()
        : this(Octopus.Data.Model.SequentialGuidValueGenerator.Single())
    {
    }

    public Guid Id { get; private set; }
    public byte[] DataVersion { get; private set; } = null!;
    /// <summary>
    /// Null until a reply arrives, then true for a created deployment and false when the release
    /// should not be deployed; a skipped reply leaves it unchanged.
    /// </summary>
    public bool? ShouldDeploy { get; private set; }
    public bool ShouldWait { get; private set; }
    public ServerTaskId ChildServerTaskId { get; private set; } = null!;
    public DeploymentId DeploymentId { get; private set; } = null!;
    public string ReleaseDescription { get; private set; } = null!;
    public string ChildDeploymentWebUrl { get; private set; } = null!;

    /// <summary>
    /// Set-once: after an id is held, later calls are ignored. DeploymentCreated assigns the
    /// property directly and is not bound by this check.
    /// </summary>
    public void SetChildServerTaskId(ServerTaskId childServerTaskId)
    {
        if (ChildServerTaskId != null)
        {
            return;
        }

        ChildServerTaskId = childServerTaskId;
    }

    /// <summary>
    /// Dispatches on the concrete reply type. For example, a ChildDeploymentCreatedServiceBusEvent
    /// stores the child ids and returns null, while a ChildDeploymentCreationFailedServiceBusEvent
    /// returns an error carrying its Reason.
    /// </summary>
    protected KnownExecutionError? OnDeploymentCreation(DeployReleaseActionHandlerExecutionProps props, IChildDeploymentCreationOutcomeServiceBusEvent childDeploymentCreationOutcomeServiceBusEvent)
    {
        switch (childDeploymentCreationOutcomeServiceBusEvent)
        {
            case ChildDeploymentSkippedServiceBusEvent message:
                DeploymentSkipped(props, message);
                break;
            case ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent message:
                ProjectShouldNotBeDeployed(props, message);
                break;
            case ChildDeploymentCreatedServiceBusEvent message:
                DeploymentCreated(props, message);
                break;
            case ChildDeploymentCreationFailedServiceBusEvent message:
                return DeploymentCreationFailed(props, message);
        }

        return null;
    }

    /// <summary>
    /// A skip marks the action itself as skipped and stops waiting, but it leaves ShouldDeploy
    /// untouched and writes nothing to Context.
    /// </summary>
    private void DeploymentSkipped(DeployReleaseActionHandlerExecutionProps props, ChildDeploymentSkippedServiceBusEvent message)
    {
        if (!string.IsNullOrWhiteSpace(message.Reason))
        {
            props.TaskLogForActionAndTarget.Write(Octopus.Diagnostics.LogCategory.Info, message.Reason);
        }

        ShouldWait = false;
        props.ActionCommand.SetActionSkipStatus(props.ActionCommand.Action.Name);
    }

    private void ProjectShouldNotBeDeployed(DeployReleaseActionHandlerExecutionProps props, ChildDeploymentReleaseShouldNotBeDeployedServiceBusEvent message)
    {
        if (!string.IsNullOrWhiteSpace(message.Reason))
        {
            props.TaskLogForActionAndTarget.Info(message.Reason);
        }

        // Records that no child is deployed: both flags become false and Context gets "False"
        // under shouldDeploy.
        ShouldDeploy = false;

        ShouldWait = false;

        props.ActionCommand.Action.Context[ShouldDeployKey] = bool.FalseString;
    }

    private void DeploymentCreated(DeployReleaseActionHandlerExecutionProps props, ChildDeploymentCreatedServiceBusEvent message)
    {
        if (!string.IsNullOrWhiteSpace(message.DeploymentModeLogMessage))
        {
            props.TaskLogForActionAndTarget.Info(message.DeploymentModeLogMessage);
        }

        // The verbose line names the target machine only when this execution runs against a
        // specific deployment target.
        props.TaskLogForActionAndTarget.Verbose($"{(props.DeploymentTarget != null ? $"Created deployment for {message.ReleaseDescription} to machine '{props.DeploymentTarget.Name}'" : $"Created deployment for {message.ReleaseDescription}")}");
        props.TaskLogForActionAndTarget.Info($"Deploying {message.ReleaseDescription}. [View deployment]({message.ChildDeploymentWebUrl})");

        // The child's identity is stored both on this object and in Context; the ids go into
        // Context as their raw Value strings.
        ShouldDeploy = true;
        ChildServerTaskId = message.ChildServerTaskId;
        DeploymentId = message.ChildDeploymentId;
        ReleaseDescription = message.ReleaseDescription;
        ChildDeploymentWebUrl = message.ChildDeploymentWebUrl;

        props.ActionCommand.Action.Context[ShouldDeployKey] = bool.TrueString;
        props.ActionCommand.Action.Context[ChildTaskIdKey] = message.ChildServerTaskId.Value;
        props.ActionCommand.Action.Context[DeploymentIdKey] = message.ChildDeploymentId.Value;
        props.ActionCommand.Action.Context[ReleaseDescriptionKey] = message.ReleaseDescription;
    }

    private static KnownExecutionError DeploymentCreationFailed(DeployReleaseActionHandlerExecutionProps props, ChildDeploymentCreationFailedServiceBusEvent message)
    {
        // Wraps the reply's Reason. For example, Reason "Release not found" gives "Failed to
        // create child deployment: Release not found".
        return KnownExecutionError.CreateGeneralError($"Failed to create child deployment: {message.Reason}");
    }

    protected Result<CreateChildDeploymentCommand> BuildCreateChildDeploymentCommand(DeployReleaseActionHandlerExecutionProps props)
    {
        var actionCommand = props.ActionCommand;
        var tagTesterFactory = props.TagTesterFactory;

        // All later reads use this evaluated variable set, including the evaluation of the
        // injected job variables.
        var variables = actionCommand.DangerousSensitiveValueExposingEvaluateVariables(tagTesterFactory);

        var projectId = variables.Get(SpecialVariables.Action.DeployRelease.ProjectId);
        var packageVersion = variables.Get(SpecialVariables.Action.Package.PackageVersion);
        // Read raw so the JSON text stays unevaluated; each value is evaluated separately below.
        var rawJobVariables = variables.GetRaw(SpecialVariables.Action.DeployRelease.Variables);
        System.Collections.Concurrent.ConcurrentDictionary<string, string> jobVariables;
        try
        {
            // Empty text gives an empty dictionary, and a JSON null literal deserialises to null,
            // which also falls back to empty. Any parse exception becomes the error result instead
            // of propagating.
            jobVariables = string.IsNullOrEmpty(rawJobVariables)
                ? new()
                : JsonConvert.DeserializeObject<System.Collections.Concurrent.ConcurrentDictionary<string, string>>(rawJobVariables) ?? new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        }
        catch
        {
            return Result<CreateChildDeploymentCommand>.CreateError(KnownExecutionError.CreateGeneralError("Failed to parse variables to inject."));
        }

        // ConcurrentDictionary allows values to be replaced while its keys are being enumerated,
        // and this loop relies on that. For example, {"Env":"#{Foo}"} ends up holding the value of
        // Foo.
        foreach (var key in jobVariables.Keys)
        {
            jobVariables[key] = variables.Evaluate(jobVariables[key]);
        }

        // Written after the user values, so it overrides any injected entry with the same name.
        jobVariables[SpecialVariables.Action.DeployRelease.IsChildDeployment] = "true";

        // Machines from the comma-separated variable come first, followed by the deployment's own
        // SpecificMachineIds. For example, "M-1,M-2" plus [M-3] gives three entries. The entry is
        // written only when the combined list is non-empty.
        var specificMachines = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines, ',')
            .Concat(actionCommand.Deployment.SpecificMachineIds)
            .ToList();
        if (specificMachines.Any())
        {
            jobVariables[SpecialVariables.Deployment.SpecificMachines] = new ReferenceCollection(specificMachines).ToString();
        }

        // Validation comes after the variables are built, so a missing project id or version still
        // ends in an error result rather than a command.
        if (string.IsNullOrWhiteSpace(projectId))
            return Result<CreateChildDeploymentCommand>.CreateError(KnownExecutionError.CreateGeneralError("ProjectId cannot be null or empty."));

        if (string.IsNullOrWhiteSpace(packageVersion))
            return Result<CreateChildDeploymentCommand>.CreateError(KnownExecutionError.CreateGeneralError("Version cannot be null or empty."));

        // Job variable values are converted to sensitive strings before they are sent, and the
        // deployment condition comes from the same evaluated variables.
        var apiModel = new CreateChildDeploymentCommand(
            props.ExternalId,
            props.ActionCommand.Deployment.SpaceId!,
            props.ServerTaskId,
            new DeployReleaseVariablesDto(
                projectId,
                packageVersion,
                jobVariables.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToSensitiveString()),
                DeployRelease.DeploymentCondition.From(variables).Value),
            CreateDeploymentPropagatedParameters(actionCommand.Deployment, props.DeploymentTarget));

        return Result<CreateChildDeploymentCommand>.CreateSuccess(apiModel);
    }

    /// <summary>
    /// With a deployment target, the child is pinned to that single machine and excludes nothing.
    /// Without one, it inherits the parent execution's specific and excluded machine lists.
    /// </summary>
    private static DeploymentPropagatedParametersDto CreateDeploymentPropagatedParameters(Octopus.Core.ExecutionsV2.Executions.IExecution execution, Octopus.Core.ExecutionsV2.Machines.ExecutionsDeploymentTarget? deploymentTarget = null)
    {
        ReferenceCollection specificMachineIds, excludedMachineIds;
        if (deploymentTarget != null)
        {
            specificMachineIds = new ReferenceCollection { deploymentTarget.Id };
            excludedMachineIds = new ReferenceCollection();
        }
        else
        {
            specificMachineIds = execution.SpecificMachineIds;
            excludedMachineIds = execution.ExcludedMachineIds;
        }

        return new DeploymentPropagatedParametersDto(execution.EnvironmentId,
            execution.TenantId,
            execution.ForcePackageDownload,
            execution.ForcePackageRedeployment,
            execution.FailTargetDiscovery,
            execution.DebugMode,
            specificMachineIds.ToReadOnlyReferenceCollection(),
            excludedMachineIds.ToReadOnlyReferenceCollection(),
            execution.UseGuidedFailure,
            execution.DeployedById);
    }
}
