/*
 * Starts a plain Kubernetes script on a Tentacle, with no package attached. The handler opens a
 * tracing activity for the step and wraps the task log correlation id in a RemoteTaskLog. It then
 * passes a command built from the side effect alone to the at-least-once path of
 * ScriptCommandStarter.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class StartKubernetesScriptOnTentacle : IHandleSideEffect<StartKubernetesScriptSideEffect>
{
    private readonly ScriptCommandStarter scriptCommandStarter;

    public StartKubernetesScriptOnTentacle(ScriptCommandStarter scriptCommandStarter)
    {
        this.scriptCommandStarter = scriptCommandStarter;
    }
    
    public async Task Handle(StartKubernetesScriptSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var activity = IntegrationsTracing.BeginTracingStepExecutionHandlerMethod(sideEffect, sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, context);

        var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
        // This is the same start call StartScriptOnTentacle makes; only the side-effect type and
        // the tracing call differ.
        await scriptCommandStarter.StartScriptCommandAtLeastOnce(sideEffect, context, taskLog, ExecuteScriptCommandFactory.Create(sideEffect));
    }
}
