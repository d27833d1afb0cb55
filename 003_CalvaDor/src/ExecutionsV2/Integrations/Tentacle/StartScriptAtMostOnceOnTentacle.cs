/*
 * Starts a script on a Tentacle through the at-most-once path of ScriptCommandStarter, with no
 * package attached. Unlike the other start handlers here, it implements IHandleMessages directly
 * rather than IHandleSideEffect and is bound to its own AtMostOnceExecutionsEndpoint. It traces
 * the handling, builds a RemoteTaskLog from the correlation id, and builds a command from the side
 * effect alone.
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

[Endpoint("AtMostOnceExecutionsEndpoint")]
public class StartScriptAtMostOnceOnTentacle : IHandleMessages<StartScriptAtMostOnceSideEffect>
{
    readonly ScriptCommandStarter scriptCommandStarter;
    public StartScriptAtMostOnceOnTentacle(ScriptCommandStarter scriptCommandStarter)
    {
        this.scriptCommandStarter = scriptCommandStarter;
    }

    public async Task Handle(StartScriptAtMostOnceSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle StartScriptAtMostOnceSideEffect");

        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        await scriptCommandStarter.StartScriptCommandAtMostOnce(sideEffect, context, taskLog, ExecuteScriptCommandFactory.Create(sideEffect));
    }
}
