/*
 * Publishes script output as deployment service messages and returns a bool. A Factory delegate
 * builds a publisher for a task execution context and a cancellation token.
 */
using System.Threading;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Orchestration;

namespace Octopus.Core.ExecutionsV2.ServiceMessages
{
    public interface IDeploymentServiceMessagesPublisher
    {
        bool Publish(ScriptOutputAction scriptOutputAction);

        public delegate IDeploymentServiceMessagesPublisher Factory(ITaskExecutionContext executionContext,
            CancellationToken cancellationToken);
    }
}
