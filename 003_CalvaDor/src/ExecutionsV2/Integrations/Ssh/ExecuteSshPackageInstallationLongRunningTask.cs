/*
 * Installs a bundled package on an SSH target for a StartSshPackageInstallationScriptSideEffect
 * message and reports progress and outcome as service bus events. Run passes four callbacks to
 * LongRunningHandlerTask. ExecuteSshPackageInstallation opens the package stream, builds the
 * command with that stream and an upload progress reporter, then runs the scripts on the SSH
 * target. MonitorSshExecution publishes progress on a backoff timer meanwhile, and a success or
 * failure event follows the run. Script output and task logs build up in outputFilter and taskLog,
 * and each event drains them. The response field passes the script result to the success callback,
 * so each message needs a new instance.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Serilog;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Ssh;

public class ExecuteSshPackageInstallationLongRunningTask
{
    private readonly StartSshPackageInstallationScriptSideEffect sideEffect;
    private readonly ILogger logger;
    private readonly IClock clock;
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly DangerousProgressReporterFactory progressReporterFactory;
    private readonly IExecutionTargetFactory executionTargetFactory;
    private readonly IMessageHandlerContext context;
    /// <summary>
    /// Task log entries for this run, keyed by the side effect's correlation id; flushed into each
    /// event and restored only when a progress publish fails.
    /// </summary>
    readonly RemoteTaskLog taskLog;
    /// <summary>
    /// Holds script output until the next event drains it.
    /// </summary>
    readonly CachedScriptOutputFilter outputFilter;
    /// <summary>
    /// Null until Execute returns; the success callback refuses to run without it.
    /// </summary>
    CalvaDor.Orchestration.Targets.Scripting.ScriptResult? response;

    public ExecuteSshPackageInstallationLongRunningTask(
        StartSshPackageInstallationScriptSideEffect sideEffect,
        ILogger logger,
        IClock clock,
        IBundledPackageStore bundledPackageStore,
        DangerousProgressReporterFactory progressReporterFactory,
        IExecutionTargetFactory executionTargetFactory,
        IMessageHandlerContext context)
    {
        this.sideEffect = sideEffect;
        this.logger = logger;
        this.clock = clock;
        this.bundledPackageStore = bundledPackageStore;
        this.progressReporterFactory = progressReporterFactory;
        this.executionTargetFactory = executionTargetFactory;
        this.context = context;
        this.taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        this.outputFilter = new CachedScriptOutputFilter();
    }

    /// <summary>
    /// This is the main entry point; during execution time this will be called when the
    ///  side-effect item is picked-up for execution.
    /// </summary>
    public async Task Run(CancellationToken cancellationToken)
    {
        // We use a long-running execution here so that we can both (maintain our NSB side-effect lease)
        // while ALSO concurrently monitoring for health of the script execution.
        using var standardExecHandlerTask =
            new LongRunningHandlerTask(
                    processAction: ExecuteSshPackageInstallation,
                    monitorProcessAction: MonitorSshExecution,
                    processCompletedAction: RaiseSshSucceededEvent,
                    processFailedAction: RaiseSshFailedEvent,
                    backoffStrategy: new StepwiseBackOffStrategy(sideEffect.ProgressUpdateConfiguration),
                    clock,
                    logger);
        // Completes once the final event is published and the monitoring loop has ended; then the
        // using disposes the handler.
        await standardExecHandlerTask.Run(cancellationToken);
    }

    /// <summary>
    /// Called by the LongRunningHandlerTask.
    /// </summary>
    async Task ExecuteSshPackageInstallation(CancellationToken cancellationToken)
    {
        // Map the machine from sideEffect
        var machine = MapFromExecutionsMachineDtoToExecutionsMachine.Map(sideEffect.Machine);
        // The cast throws for a non-SSH endpoint; the exception becomes a failure event through
        // LongRunningHandlerTask.
        var sshEndpoint = (ExecutionsSshEndpoint)machine.Endpoint;
        var scriptTicket = sideEffect.ScriptExecutionId.CreateScriptTicket();

        // Open the package stream
        await using var packageStream = bundledPackageStore.OpenPackageStream(
            sideEffect.DeploymentPackageVersion,
            taskLog,
            sideEffect.CompressionType);

        // Create progress reporter for upload reporting
        var progressReporter = progressReporterFactory.Create(sideEffect.TaskLogCorrelationId);

        // Create the script command builder with package configuration
        var builder = ExecuteScriptCommandBuilderFactory.CreateSshBuilder(
            sideEffect,
            scriptTicket,
            packageStream,
            progressReporter);

        // Create the SSH target and execute the script
        using var executionTarget = await executionTargetFactory.CreateForSsh(machine, scriptTicket, sshEndpoint, cancellationToken);
        // Stored in a field because the success callback, not this method, publishes the exit
        // code.
        response = await executionTarget.Execute(
            builder,
            sideEffect.Scripts,
            false,
            taskLog,
            outputFilter,
            cancellationToken);
    }

    /// <summary>
    /// This is tied in to the FHL monitoring that orchestrates the dispatching of events to monitor status.
    /// </summary>
    async Task MonitorSshExecution(int iteration, CancellationToken cancellationToken)
    {
        // Drains output and logs first, so each progress event holds only what arrived since the
        // previous successful publish.
        var output = outputFilter.GetAndClearExistingOutput();
        var taskLogs = taskLog.FlushToDtos();
        // Running events carry exit code 0; the exit code from response appears only in the
        // completion event.
        var progressed = new SshScriptExecutionProgressedServiceBusEvent(
            sideEffect.ScriptExecutionId,
            sideEffect.ProcessExecutionId,
            sideEffect.StepExecutionId,
            sideEffect.MachineExecutionId,
            sideEffect.ActionExecutionId,
            sideEffect.CalamariExecutionId,
            sideEffect.CalamariExecutionPhase,
            ProcessState.Running,
            0,
            sideEffect.TaskLogCorrelationId,
            iteration,
            sideEffect.ActionId,
            sideEffect.DeploymentTargetOnBehalfOf,
            new SshScriptExecutionProgressedServiceBusEvent.OutputResponse(output, taskLogs));

        try
        {
            var publishOptions = new PublishOptions();
            // Sends the progress event right away instead of holding it until the long-running
            // handler returns.
            publishOptions.RequireImmediateDispatch();
            await context.Publish(progressed, publishOptions);
        }
        catch (Exception e)
        {
            logger.Warning(e, "Could not publish SSH progress message to message bus.");
            // Restores the drained output and logs so nothing is lost. The rethrow makes
            // LongRunningHandlerTask roll the iteration back by one, so the retry carries the same
            // iteration number.
            outputFilter.RestorePreviouslyClearedOutput(output);
            taskLog.RestorePreviouslyFlushedLogs(taskLogs);
            throw;
        }
    }

    async Task RaiseSshSucceededEvent(int finalIteration, CancellationToken cancellationToken)
    {
        // LongRunningHandlerTask catches this exception and turns it into a failure event through
        // RaiseSshFailedEvent.
        if (response is null)
        {
            throw new InvalidExecutionStateException("Response cannot be null when raising success event.");
        }

        var output = outputFilter.GetAndClearExistingOutput();
        var taskLogs = taskLog.FlushToDtos();
        // Marks the run Complete with the script's exit code. finalIteration continues the
        // progress numbering: after progress iterations 1 to 4 it is 5.
        var finishedSucceeded = new SshScriptExecutionProgressedServiceBusEvent(
            sideEffect.ScriptExecutionId,
            sideEffect.ProcessExecutionId,
            sideEffect.StepExecutionId,
            sideEffect.MachineExecutionId,
            sideEffect.ActionExecutionId,
            sideEffect.CalamariExecutionId,
            sideEffect.CalamariExecutionPhase,
            ProcessState.Complete,
            response.ExitCode,
            sideEffect.TaskLogCorrelationId,
            finalIteration,
            sideEffect.ActionId,
            sideEffect.DeploymentTargetOnBehalfOf,
            new SshScriptExecutionProgressedServiceBusEvent.OutputResponse(output, taskLogs));
        await context.Publish(finishedSucceeded);
    }

    async Task RaiseSshFailedEvent(Exception error, CancellationToken cancellationToken)
    {
        // Converts the exception that ended the run into the error DTO the failure event carries.
        var exceptionInfo = KnownExecutionErrorDtoMapper.FromException(error);

        // Carries the flushed task logs; output still held in outputFilter is not included.
        var finishedFailed = new SshScriptExecutionFailedServiceBusEvent(
            sideEffect.CalamariExecutionId,
            sideEffect.ScriptExecutionId,
            sideEffect.ProcessExecutionId,
            sideEffect.StepExecutionId,
            sideEffect.MachineExecutionId,
            sideEffect.ActionExecutionId,
            sideEffect.CalamariExecutionPhase,
            exceptionInfo,
            sideEffect.ActionId,
            sideEffect.DeploymentTargetOnBehalfOf,
            taskLog.FlushToDtos());
        // Published with default options, so it is not dispatched immediately like the progress
        // events.
        await context.Publish(finishedFailed);
    }
}
