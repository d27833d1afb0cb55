/*
 * Runs connectivity and health checks on a machine. The exception handling is either fixed by the
 * method name or passed as an argument, and the recorder holding results is exposed.
 */
using Octopus.Core.Model.Environments;
using Octopus.Worker;

namespace CalvaDor.Orchestration.Health
{
    public interface IHealthCheckService
    {
        IHealthResultRecorder ResultRecorder { get; }
        void PerformConnectivityCheckTreatingExceptionsAsErrors(Machine machine);
        void PerformConnectivityCheckTreatingExceptionsAsWarnings(Machine machine);
        void PerformConnectivityCheck(Machine machine, ExceptionHandling exceptionHandling);
        void PerformHealthCheckTreatingExceptionsAsErrors(Machine machine);
        void PerformHealthCheckTreatingExceptionsAsWarnings(Machine machine);
        /// <summary>
        /// Also accepts a callback that receives the IWorker and the Machine.
        /// </summary>
        void PerformHealthCheck(Machine machine, ExceptionHandling exceptionHandling, System.Action<IWorker, Machine> customAction);
    }
}
