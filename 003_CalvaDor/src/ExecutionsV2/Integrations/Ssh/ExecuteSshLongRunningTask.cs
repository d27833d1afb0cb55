/*
 * Runs one SSH script for a StartSshScriptSideEffect message and reports its progress and outcome
 * as service bus events. Run hands four callbacks to LongRunningHandlerTask. ExecuteSsh runs the
 * script while MonitorSshExecution is called from a separate loop on a backoff timer.
 * RaiseSshSucceededEvent follows if ExecuteSsh returns normally, and RaiseSshFailedEvent follows
 * if ExecuteSsh or the success callback throws. The script writes into taskLog and outputFilter,
 * and each event drains both. The response field carries the script result from ExecuteSsh to the
 * success callback, so every message needs a fresh instance.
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
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;
using Serilog;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Ssh;

public class ExecuteSshLongRunningTask
{
    private readonly StartSshScriptSideEffect sideEffect;
    private readonly ILogger logger;
    private readonly IClock clock;
    private readonly IExecutionTargetFactory executionTargetFactory;
    private readonly IMessageHandlerContext context;
    /// <summary>
    /// Collects task log entries under the side effect's correlation id; every event flushes it, so
    /// an entry goes into one event unless a failed publish restores it.
    /// </summary>
    readonly RemoteTaskLog taskLog;
    /// <summary>
    /// Buffers script output between events; draining it on each publish means consecutive progress
    /// events carry separate chunks.
    /// </summary>
    readonly CachedScriptOutputFilter outputFilter;
    /// <summary>
    /// Stays null until ExecuteSsh returns; RaiseSshSucceededEvent checks for that.
    /// </summary>
    CalvaDor.Orchestration.Targets.Scripting.ScriptResult? response;

    public ExecuteSshLongRunningTask(
        StartSshScriptSideEffect sideEffect,
        ILogger logger,
        IClock clock,
        IExecutionTargetFactory executionTargetFactory,
        IMessageHandlerContext context)
    {
        this.sideEffect = sideEffect;
        this.logger = logger;
        this.clock = clock;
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
                    processAction: ExecuteSsh,
                    monitorProcessAction: MonitorSshExecution,
                    processCompletedAction: RaiseSshSucceededEvent,
                    processFailedAction: RaiseSshFailedEvent,
                    backoffStrategy: new StepwiseBackOffStrategy(sideEffect.ProgressUpdateConfiguration),
                    clock,
                    logger);
        // Returns once the completion or failure event is published and the monitoring loop has
        // stopped; the using then disposes the handler's token source and monitoring task.
        await standardExecHandlerTask.Run(cancellationToken);
    }

    /// <summary>
    /// Called by the LongRunningHandlerTask.
    /// </summary>
    async Task ExecuteSsh(CancellationToken cancellationToken)
    {
        // Map the machine from sideEffect
        var machine = MapFromExecutionsMachineDtoToExecutionsMachine.Map(sideEffect.Machine);
        // The cast throws if the mapped machine does not have an SSH endpoint;
        // LongRunningHandlerTask catches that, like any exception from this method, and reports it
        // through RaiseSshFailedEvent.
        var sshEndpoint = (ExecutionsSshEndpoint)machine.Endpoint;
        var scriptTicket = sideEffect.ScriptExecutionId.CreateScriptTicket();

        // Create the SSH target
        using var executionTarget = await executionTargetFactory.CreateForSsh(machine, scriptTicket, sshEndpoint, cancellationToken);

        // Create the script command builder
        var builder = ExecuteScriptCommandBuilderFactory.CreateSshBuilder(sideEffect, scriptTicket);

        // Execute the script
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
        // Output and logs are taken out before publishing, so the next progress event only carries
        // what arrived after this one.
        var output = outputFilter.GetAndClearExistingOutput();
        var taskLogs = taskLog.FlushToDtos();
        // Running events carry exit code 0; the script's exit code is only sent in the completion
        // event.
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
            new SshScriptExecutionProgressedServiceBusEvent.OutputResponse(output,taskLogs));
        
        try
        {
            var publishOptions = new PublishOptions();
            // Without immediate dispatch NServiceBus would hold the message until the handler
            // returns, which only happens after the script ends.
            publishOptions.RequireImmediateDispatch();
            await context.Publish(progressed, publishOptions);
        }
        catch (Exception e)
        {
            logger.Warning(e, "Could not publish SSH progress message to message bus.");
            // Puts the drained output and logs back so the next attempt sends them. The rethrow
            // makes LongRunningHandlerTask undo its iteration increment, so that attempt reuses
            // this iteration number.
            outputFilter.RestorePreviouslyClearedOutput(output);
            taskLog.RestorePreviouslyFlushedLogs(taskLogs);
            throw;
        }
    }
    
    async Task RaiseSshSucceededEvent(int finalIteration, CancellationToken cancellationToken)
    {
        // LongRunningHandlerTask.Run catches this throw, so a missing result is reported through
        // RaiseSshFailedEvent.
        if (response is null)
        {
            throw new InvalidExecutionStateException("Response cannot be null when raising success event.");
        }
        
        var output = outputFilter.GetAndClearExistingOutput();
        var taskLogs = taskLog.FlushToDtos();
        // Reuses the progressed event type with ProcessState.Complete. finalIteration is one above
        // the last progress iteration sent: after progress events 1 and 2 it is 3.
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
            new SshScriptExecutionProgressedServiceBusEvent.OutputResponse(output,taskLogs));
        // Uses default publish options, so unlike progress events it is not forced out
        // immediately.
        await context.Publish(finishedSucceeded);
    }

    async Task RaiseSshFailedEvent(Exception error, CancellationToken cancellationToken)
    {
        // Maps whichever exception ended the run, including a failed endpoint cast or a null
        // result, into the error DTO the event carries.
        var exceptionInfo = KnownExecutionErrorDtoMapper.FromException(error);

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
        await context.Publish(finishedFailed);
    }
}
