/*
 * Turns an exception for one machine into a MachineHealthResult, with ExceptionHandling deciding
 * whether the exception counts as an error or a warning.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IMachineHealthCheckExceptionHandler
    {
        Task<MachineHealthResult> Handle(Machine machine, Exception exception, ExceptionHandling exceptionHandling, CancellationToken cancellationToken);
    }
}
