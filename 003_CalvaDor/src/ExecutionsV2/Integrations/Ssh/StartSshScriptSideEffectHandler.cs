/*
 * Handles StartSshScriptSideEffect messages by wrapping each in a new ExecuteSshLongRunningTask
 * with the handler's logger, clock and target factory. It awaits that task inside a tracing
 * activity linked to the message headers. The handler itself keeps no per-message state.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Ssh;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using Serilog;
using NodaTime;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Ssh;

/// <summary>
/// The *execution* step that executes SSH scripts on remote targets
/// </summary>
[Endpoint("LongRunningNetworkBoundAtMostOnceEndpoint")]
public class StartSshScriptSideEffectHandler : IHandleMessages<StartSshScriptSideEffect>
{
    private readonly ILogger logger;
    private readonly IClock clock;
    IExecutionTargetFactory executionTargetFactory;

    public StartSshScriptSideEffectHandler(
        ILogger logger,
        IClock clock,
        IExecutionTargetFactory executionTargetFactory)
    {
        this.logger = logger;
        this.clock = clock;
        this.executionTargetFactory = executionTargetFactory;
    }

    public async Task Handle(StartSshScriptSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity =
            ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders,
                "Handle StartSshScriptSideEffect");

        var executionTask = new ExecuteSshLongRunningTask(sideEffect, logger, clock, executionTargetFactory, context);
        // Handle returns only after the success or failure event has been published and the
        // monitoring loop has stopped.
        await executionTask.Run(context.CancellationToken);
    }
}
