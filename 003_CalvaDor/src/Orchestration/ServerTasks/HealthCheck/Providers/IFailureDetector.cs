/*
 * Decides asynchronously whether an exception for a machine fails its health check, taking the
 * chosen ExceptionHandling into account.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IFailureDetector
    {
        Task<bool> DoesExceptionFailHealthCheck(Exception exception, Machine machine, ExceptionHandling exceptionHandling, CancellationToken cancellationToken);
    }
}
