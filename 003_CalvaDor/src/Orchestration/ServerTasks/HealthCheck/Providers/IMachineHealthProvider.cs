/*
 * Runs a health check on a machine and saves the result, taking the check type either from the
 * machine policy or from an explicit HealthCheckType; both methods default to treating exceptions
 * as errors.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface
        IMachineHealthProvider // Do not make concrete implementations of this interface dependent on another concrete implementation of this interface
    {
        /// <summary>
        /// ExceptionHandling is optional and comes after the token.
        /// </summary>
        Task<IMachineHealthSummary> PerformHealthCheckWithMachinePolicyAndSaveResult(Machine machine, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors);

        Task<IMachineHealthSummary> PerformHealthCheckWithHealthCheckTypeAndSaveResult(Machine machine, HealthCheckType healthCheckType, CancellationToken cancellationToken, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors);
    }
}
