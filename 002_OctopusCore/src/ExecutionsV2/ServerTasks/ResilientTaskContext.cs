/*
 * Gives a server task its context: the task id and a cancellation token, both set at construction.
 * Cancellation is seen only through that token. Pause sets a flag that IsPaused then reports, and
 * nothing in the class clears it once set.
 */
using System.Threading;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.ServerTasks
{
    public class ResilientTaskContext : ITaskContext, ICancellable, IPausable
    {
        private ServerTaskId taskId;
        private CancellationToken cancellationToken;
        private bool isPaused;

        public ResilientTaskContext(ServerTaskId taskId, CancellationToken cancellationToken)
        {
            this.taskId = taskId;
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Exposes the string value held by the ServerTaskId.
        /// </summary>
        public string TaskId => taskId.Value;

        public CancellationToken CancellationToken => cancellationToken;

        public void Cancel()
        {
        }

        public void Cancel(string reason)
        {
        }

        public void Pause()
        {
            isPaused = true;
        }

        public bool IsPaused()
        {
            return isPaused;
        }
    }
}
