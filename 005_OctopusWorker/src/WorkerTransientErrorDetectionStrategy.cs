/*
 * Decides which exceptions the Nevermore transient-error handling treats as transient for worker
 * operations.
 */
using System;
using Halibut;
using Nevermore.Transient;
using Octopus.Worker.Ssh;

namespace Octopus.Worker
{
    public class WorkerTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        public bool IsTransient(Exception ex)
        {
            // The is checks also match subclasses of these types. Any other exception, and null,
            // returns false.
            return ex is HalibutClientException ||
                ex is ObjectDisposedException ||
                ex is SshEndpointConnectionException;
        }
    }
}
