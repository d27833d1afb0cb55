/*
 * Starts a script on a Tentacle through the at-least-once path of ScriptCommandStarter, with no
 * package attached. The handler runs on the LowDbUsageExecutionsEndpoint and links a tracing
 * activity to the incoming headers. It wraps the correlation id in a RemoteTaskLog and passes a
 * command built from the side effect alone.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class StartScriptOnTentacle : IHandleSideEffect<StartScriptSideEffect>
{
    readonly ScriptCommandStarter scriptCommandStarter;
    public StartScriptOnTentacle(ScriptCommandStarter scriptCommandStarter)
    {
        this.scriptCommandStarter = scriptCommandStarter;
    }

    public async Task Handle(StartScriptSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle StartScriptSideEffect");

        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        await scriptCommandStarter.StartScriptCommandAtLeastOnce(sideEffect, context, taskLog, ExecuteScriptCommandFactory.Create(sideEffect));
    }
}
