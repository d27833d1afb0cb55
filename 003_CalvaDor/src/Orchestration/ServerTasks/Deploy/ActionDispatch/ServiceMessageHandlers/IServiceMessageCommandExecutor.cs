/*
 * Runs a ConverterCommandPair through a void method, so callers get no Task and cannot await its
 * completion.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public interface IServiceMessageCommandExecutor
    {
        void FireAndForget(ConverterCommandPair command);
    }
}
