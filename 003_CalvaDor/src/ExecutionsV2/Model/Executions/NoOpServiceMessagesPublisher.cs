/*
 * Accepts every script output action and discards it, returning true, so callers see each publish
 * as handled while nothing is recorded or sent.
 */
using Octopus.Core.ExecutionsV2.ServiceMessages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class NoOpServiceMessagesPublisher : IDeploymentServiceMessagesPublisher
{
    public bool Publish(ScriptOutputAction scriptOutputAction)
    {
        return true;
    }
}
