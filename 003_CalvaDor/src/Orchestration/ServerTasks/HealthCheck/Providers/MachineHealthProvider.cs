/*
 * Runs health checks against a machine and saves the outcome. Each public entry point loads the
 * machine's policy, then runs either a trivial connectivity script or a full check. The full check
 * runs a pre-check script whose service messages yield target details, then the loaded health
 * scripts, post-processing, a possible Calamari update, a deprecation check and, for SSH, a
 * platform check. Thrown exceptions are folded into an IScriptRunResult, from which status and
 * details are read before the machine is saved through IMachineUpdater. Subclasses supply the
 * entity updater and may override the version, pre-check and post-processing hooks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public abstract class MachineHealthProvider : IMachineHealthProvider, ICanUpdateCalamari
{
    readonly IMachineUpdater machineUpdater;
    readonly IFailureDetector failureDetector;
    readonly ICalamariUpdater calamariUpdater;
    readonly IPlatformDeprecationChecker platformDeprecationChecker;
    readonly IUnitOfWorkExecutor executor;
    readonly IHealthCheckScriptLoader scriptLoader;
    readonly IEndpointService endpointService;
    readonly ITaskLogStackFactory taskLogStackFactory;
    readonly IAdHocActionDispatcher adHocActionDispatcher;
    readonly IPrecheckServiceMessageProcessor preCheckServiceMessageProcessor;

    /// <summary>
    /// The task log factory and ad hoc dispatcher are kept both in private fields and in protected
    /// properties, so subclasses reach the same instances as this class.
    /// </summary>
    protected MachineHealthProvider(
        IHealthCheckScriptLoader scriptLoader,
        IMachineUpdater machineUpdater,
        IFailureDetector failureDetector,
        ICalamariUpdater calamariUpdater,
        IPlatformDeprecationChecker platformDeprecationChecker,
        IUnitOfWorkExecutor executor,
        IAdHocActionDispatcher adHocActionDispatcher,
        ITaskLogStackFactory taskLogStackFactory,
        IEndpointService endpointService,
        IPrecheckServiceMessageProcessor preCheckServiceMessageProcessor
        )
    {
        this.machineUpdater = machineUpdater;
        this.failureDetector = failureDetector;
        this.calamariUpdater = calamariUpdater;
        this.platformDeprecationChecker = platformDeprecationChecker;
        this.executor = executor;
        this.scriptLoader = scriptLoader;
        this.endpointService = endpointService;
        TaskLogStackFactory = taskLogStackFactory;
        AdHocActionDispatcher = adHocActionDispatcher;
        this.adHocActionDispatcher = adHocActionDispatcher;
        this.taskLogStackFactory = taskLogStackFactory;
        this.preCheckServiceMessageProcessor = preCheckServiceMessageProcessor;
    }

    protected ITaskLogStackFactory TaskLogStackFactory { get; }
    protected IAdHocActionDispatcher AdHocActionDispatcher { get; }

    /// <summary>
    /// Checks only that a script can run: both shells get "exit 0;" sent raw, so success means the
    /// machine answered. A failure to load the policy or to run the script becomes a result through
    /// FromException, so "online" is logged only when the run returned. The saved machine falls
    /// back to the input when the updater returns null, and no version is reported.
    /// </summary>
    async Task<IMachineHealthSummary> PerformConnectivityCheckAndSaveResult(Machine machine, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        IScriptRunResult scriptResult;
        MachineStatus machineStatus;

        try
        {
            var machinePolicy = await GetMachinePolicy(machine, cancellationToken);
            scriptResult = await RunScript(machine, machinePolicy, new HealthCheckScripts("exit 0;", "exit 0;"), isRaw: true, cancellationToken);
            TaskLogStackFactory.PeekTaskLog().Info("The machine is online");
        }
        catch (Exception ex)
        {
            scriptResult = ScriptRunResult.FromException(ex);
        }

        machineStatus = scriptResult.GetMachineStatus();
        var details = scriptResult.GetDetails();
        var machineAfterUpdate = await machineUpdater.UpdateMachineConnectivity(machine.Id.ToMachineId(), machineStatus, details, cancellationToken);
        return await CreateResult(machineAfterUpdate ?? machine, scriptResult, null, details, exceptionHandling, cancellationToken);
    }

    /// <summary>
    /// executionTargetDetails stays null if the pre-check or its message processing throws, and
    /// that null reaches GetMachineEntityUpdater.
    /// </summary>
    async Task<IMachineHealthSummary> PerformHealthCheckAndSaveResult(
        Machine machine,
        MachinePolicy machinePolicy,
        CancellationToken cancellationToken,
        ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        ExecutionTargetDetails? executionTargetDetails = null;

        IScriptRunResult scriptResult;
        try
        {
            // This timeout-linked token covers only the pre-check; RunScript is given the original
            // token and derives its own.
            var (cancellationTimeout, linkedCts) = cancellationToken.CreateLinkedCancellationTokenWithTimeout(machine, machinePolicy);
            var preCheckResult = await ExecutePreCheckScript(
                machine,
                cancellationTimeout,
                linkedCts);

            executionTargetDetails = GetTargetDetails(preCheckResult);

            var script = await scriptLoader.LoadScripts(machine, executionTargetDetails, cancellationToken);
            scriptResult = await RunScript(machine, machinePolicy, script, isRaw: false, cancellationToken);
        }
        catch (Exception e)
        {
            // Exceptions from the pre-check, script loading or the run are not rethrown; they
            // become a failed result, so the machine is still saved with the resulting status.
            scriptResult = ScriptRunResult.FromException(e);
        }

        // Post-processing failures are only logged, so they leave the status, the Calamari step
        // and the save below unaffected.
        try
        {
            await ProcessScriptRunResult(machine, scriptResult, cancellationToken);
        }
        catch (Exception ex)
        {
            TaskLogStackFactory.PeekTaskLog().Error(ex, "An exception occurred during health check result post-processing.");
        }

        var status = scriptResult.GetMachineStatus();

        // Check whether or not the Calamari is up to date
        var calamariUpdated = status != MachineStatus.Disabled &&
                              status != MachineStatus.Unavailable &&
                              (await calamariUpdater.ShouldCalamariBeUpdated(machine, cancellationToken) &&
                               await calamariUpdater.UpdateCalamari(machine, cancellationToken));

        if (calamariUpdated)
        {
            scriptResult.CalamariUpdatedToLatest();
        }

        // Check whether our deprecation policy comes into play
        platformDeprecationChecker.Check(scriptResult);

        var details = scriptResult.GetDetails();

        // Only SSH targets reach ValidateSshRuntimePlatform, which is what lets its cast to
        // SshEndpoint hold.
        if (machine.Endpoint.DeploymentTargetType == DeploymentTargetType.Ssh)
        {
            ValidateSshRuntimePlatform(machine, scriptResult);
        }

        // The subclass picks the entity updater from the result and the target details, which may
        // be null.
        var updater = GetMachineEntityUpdater(scriptResult, executionTargetDetails);

        var machineAfterUpdate = await machineUpdater.UpdateMachine(machine.Id.ToMachineId(), status, details, updater, cancellationToken);
        return await CreateResult(machineAfterUpdate ?? machine, scriptResult, GetVersion(scriptResult), details, exceptionHandling, cancellationToken);
    }

    /// <summary>
    /// Unlike the health check path, this calls UpdateCalamari without asking
    /// ShouldCalamariBeUpdated and whatever the machine's status.
    /// </summary>
    public async Task<bool> EnsureCalamariIsUpdated(Machine machine, CancellationToken cancellationToken)
    {
        return await calamariUpdater.UpdateCalamari(machine, cancellationToken);
    }

    /// <summary>
    /// Returning null makes the summary description carry no version; subclasses override this to
    /// report one.
    /// </summary>
    protected virtual Octopus.Versioning.IVersion GetVersion(IScriptRunResult scriptRunResult)
    {
        return null;
    }

    /// <summary>
    /// The default hook does nothing; an exception from an override is caught and logged by
    /// PerformHealthCheckAndSaveResult.
    /// </summary>
    protected virtual async Task ProcessScriptRunResult(Machine machine, IScriptRunResult scriptRunResult, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Hands the pre-check's service messages and the current task log to the processor, whose
    /// result may be null.
    /// </summary>
    ExecutionTargetDetails? GetTargetDetails(IActionHandlerResult preCheckResult)
    {
        var taskLog = TaskLogStackFactory.PeekTaskLog();

        return preCheckServiceMessageProcessor.Process(preCheckResult.ServiceMessages, taskLog);
    }

    /// <summary>
    /// Dispatches a raw shell command carrying both the PowerShell and the Bash pre-check
    /// bootstrapper scripts, bounded by the given isolation timeout and linked token. Subclasses
    /// may replace this step.
    /// </summary>
    protected virtual async Task<IActionHandlerResult> ExecutePreCheckScript(Machine machine, TimeSpan cancellationTimeout, CancellationToken linkedCts)
    {
        var taskLog = TaskLogStackFactory.PeekTaskLog();

        var executionsMachine = MapFromMachineToExecutionsMachine.Map(machine, endpointService);
        var preCheckResult = await AdHocActionDispatcher.Dispatch(
            executionsMachine,
            new ActionHandlerCommandBuilder(context => context.RawShellCommand()
                .WithScriptCollection(PowerShellBootstrapperScriptGenerator.GetPrecheckScriptWithBootstrapperName())
                .WithScriptCollection(BashBootstrapperScriptGenerator.GetPrecheckScriptWithBootstrapperName())
                .WithIsolationTimeout(cancellationTimeout)),
            taskLog,
            linkedCts);

        return preCheckResult;
    }

    /// <summary>
    /// Runs inside a unit of work. A machine with a policy id gets that policy; otherwise the
    /// policy flagged IsDefault is used, and a DomainException is thrown when none exists. Callers
    /// call this outside their try blocks, so that exception reaches them.
    /// </summary>
    async Task<MachinePolicy> GetMachinePolicy(Machine machine, CancellationToken cancellationToken)
    {
        return await executor.Execute<IReadOnlyDocumentStore<MachinePolicy, string>, MachinePolicy>(async (mp, ct) =>
        {
            if (machine.MachinePolicyId != null)
            {
                return await mp.GetAsync(machine.MachinePolicyId, ct);
            }

            return await mp.Query().Where(p => p.IsDefault).FirstOrDefaultAsync(ct) ?? throw new DomainException("Could not find the default machine policy.");
        }, cancellationToken, "GetMachinePolicy");
    }

    /// <summary>
    /// Only warns and changes no status. A blank configured platform counts as "linux-x64", and
    /// missing OS details or an unmapped architecture count as "unknown". For example, with no
    /// platform configured and no OS details, "unknown" differs from "linux-x64", so the warning is
    /// logged.
    /// </summary>
    void ValidateSshRuntimePlatform(Machine machine, IScriptRunResult scriptResult)
    {
        var sshEndpoint = (SshEndpoint)machine.Endpoint;
        var architecture = scriptResult.GetOperatingSystemDetails();

        var dotNetCorePlatformIsSet = !string.IsNullOrWhiteSpace(sshEndpoint.DotNetCorePlatform);
        var osArchitectureIsKnown = architecture != null && ExecutionTargetDetails.LinuxArchitecturePlatformMap.ContainsKey(architecture.Architecture);

        var configuredRid = dotNetCorePlatformIsSet ? sshEndpoint.DotNetCorePlatform : "linux-x64";
        var detectedLinuxPlatform = osArchitectureIsKnown ? ExecutionTargetDetails.LinuxArchitecturePlatformMap[architecture.Architecture] : "unknown";

        if (configuredRid != detectedLinuxPlatform)
        {
            var taskLog = TaskLogStackFactory.PeekTaskLog();
            taskLog.WarnFormat("The health check script detected that the machine is running on {0} but the configured platform is {1}. This may cause issues with future deployments.", detectedLinuxPlatform, configuredRid);
        }
    }

    /// <summary>
    /// The failure detector decides, from the result's exception and the exception handling mode,
    /// whether this machine fails the whole health check. The summary takes its status from the
    /// result again.
    /// </summary>
    async Task<IMachineHealthSummary> CreateResult(Machine machine, IScriptRunResult scriptResult, Octopus.Versioning.IVersion version, string details, ExceptionHandling exceptionHandling, CancellationToken cancellationToken)
    {
        var causesHealthCheckToFail = await failureDetector.DoesExceptionFailHealthCheck(scriptResult.Exception, machine, exceptionHandling, cancellationToken);
        return new MachineHealthSummary(machine.Id.ToMachineId(), scriptResult.GetMachineStatus(), causesHealthCheckToFail, MachineDescriptionProvider.GetDescription(machine, version), details);
    }

    /// <summary>
    /// Builds a script command with no isolation, adding each script that is not null. AsRaw is
    /// applied only when a Bash script is present, so a PowerShell-only script is never raw.
    /// Exceptions from dispatch propagate to the callers, which turn them into results.
    /// </summary>
    async Task<IScriptRunResult> RunScript(Machine machine, MachinePolicy machinePolicy, HealthCheckScripts script, bool isRaw, CancellationToken cancellationToken)
    {
        var taskLog = taskLogStackFactory.PeekTaskLog();
        var (cancellationTimeout, linkedCts) = cancellationToken.CreateLinkedCancellationTokenWithTimeout(machine, machinePolicy);

        var executionsMachine = MapFromMachineToExecutionsMachine.Map(machine, endpointService);
        var actionHandlerResult = await adHocActionDispatcher.Dispatch(
            executionsMachine,
            new ActionHandlerCommandBuilder(context =>
            {
                var commandBuilder = context.ScriptCommand()
                    .WithIsolation(ExecutionIsolation.None)
                    .WithIsolationTimeout(cancellationTimeout);

                if (script.PowershellScript is not null)
                {
                    commandBuilder = commandBuilder.WithScript(ScriptSyntax.PowerShell, script.PowershellScript);
                }

                if (script.BashScript is not null)
                {
                    commandBuilder = commandBuilder.WithScript(ScriptSyntax.Bash, script.BashScript);

                    if (isRaw)
                    {
                        commandBuilder = commandBuilder.AsRaw();
                    }
                }

                return commandBuilder;
            }),
            taskLog,
            linkedCts);

        return ScriptRunResult.FromActionHandlerResult(actionHandlerResult);
    }

    /// <summary>
    /// OnlyConnectivity ignores the passed policy, because the connectivity path loads the policy
    /// again itself; every other type runs the full check.
    /// </summary>
    Task<IMachineHealthSummary> PerformAppropriateHealthCheck(Machine machine, MachinePolicy machinePolicy, HealthCheckType healthCheckType, CancellationToken cancellationToken, ExceptionHandling exceptionHandling)
    {
        if (healthCheckType == HealthCheckType.OnlyConnectivity)
        {
            return PerformConnectivityCheckAndSaveResult(machine, cancellationToken, exceptionHandling);
        }

        return PerformHealthCheckAndSaveResult(machine, machinePolicy, cancellationToken, exceptionHandling);
    }

    /// <summary>
    /// The check type comes from the machine's own policy.
    /// </summary>
    public async Task<IMachineHealthSummary> PerformHealthCheckWithMachinePolicyAndSaveResult(Machine machine, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        var machinePolicy = await GetMachinePolicy(machine, cancellationToken);

        return await PerformAppropriateHealthCheck(machine, machinePolicy, machinePolicy.MachineHealthCheckPolicy.HealthCheckType, cancellationToken, exceptionHandling);
    }

    /// <summary>
    /// The caller's check type overrides the policy's.
    /// </summary>
    public async Task<IMachineHealthSummary> PerformHealthCheckWithHealthCheckTypeAndSaveResult(Machine machine, HealthCheckType healthCheckType, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
    {
        var machinePolicy = await GetMachinePolicy(machine, cancellationToken);

        return await PerformAppropriateHealthCheck(machine, machinePolicy, healthCheckType, cancellationToken, exceptionHandling);
    }

    /// <summary>
    /// executionTargetDetails is null when the pre-check failed.
    /// </summary>
    protected abstract IMachineEntityUpdater GetMachineEntityUpdater(IScriptRunResult scriptResult, ExecutionTargetDetails? executionTargetDetails);
}
