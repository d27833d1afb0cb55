using Halibut;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Common
{
    /// <summary>
    /// Used to make sure any cancellation operate cancellation tokens
    /// are linked to the ITaskContext cancellation token.
    /// </summary>
    public class RemoteEndpointFacadeCancellationTokenDecorator : IRemoteEndpointFacade, IRemoteEndpointFacadeDecorator
    {
        private readonly ITaskContext taskContext;
        private readonly IRemoteEndpointFacade inner;

        public RemoteEndpointFacadeCancellationTokenDecorator(IRemoteEndpointFacade inner, ITaskContext taskContext)
        {
            this.taskContext = taskContext;
            this.inner = inner;
        }

        public IRemoteEndpointFacade Inner => inner;

        public void Dispose()
        {
            inner.Dispose();
        }
        public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // Each forwarded call gets the linked token, so cancelling the task also stops uploads
            // and script runs that were started with some other token.
            return await inner.UploadFile(fileName, package, taskLog, LinkCancellationTokens(cancellationToken));
        }
        
        public async Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand command, ITaskLog taskLog, IScriptOutputFilter scriptOutputFilter, CancellationToken cancellationToken)
        {
            return await inner.ExecuteCommand(command, taskLog, scriptOutputFilter, LinkCancellationTokens(cancellationToken));
        }

        /// <summary>
        /// We want to link all cancellation tokens into the main task context cancellation token.
        /// OperationCancel handling from Tentacle is not compatible with Halibut's CancellationToken,
        /// the Halibut one does not vote for exception so Project Deployment steps were getting
        /// OctopusAggregateExceptions out of Tentacle instead of cancellation exceptions.
        ///
        /// All operations should be cancelled via the ITaskContext.CancellationToken, this is a break glass in case
        /// some code has missed this functionality.
        /// </summary>
        private CancellationToken LinkCancellationTokens(CancellationToken cancellationToken)
        {
            // When the caller already passes the task token there is nothing to link, so it is
            // returned as is and no new source is created.
            if (cancellationToken == taskContext.CancellationToken)
                return cancellationToken;

            // The returned token cancels as soon as either the caller's token or the task token
            // cancels.
            return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, taskContext.CancellationToken).Token;
        }
    }
}
