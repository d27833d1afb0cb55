/*
 * Runs connectivity checks and fuller health checks against machines, and exposes a recorder that
 * holds their results. Each kind of check has two convenience methods that fix whether exceptions
 * count as errors or as warnings, plus a general method that takes the ExceptionHandling choice.
 * The general health-check method also accepts a callback over the target and the machine.
 */
using Octopus.Core.Model.Machines;
using CalvaDor.Orchestration.Targets;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public interface IHealthCheckService
    {
        IHealthResultRecorder ResultRecorder { get; }

        void PerformConnectivityCheckTreatingExceptionsAsErrors(Machine machine);
        void PerformConnectivityCheckTreatingExceptionsAsWarnings(Machine machine);
        void PerformConnectivityCheck(Machine machine, ExceptionHandling exceptionHandling);
        void PerformHealthCheckTreatingExceptionsAsErrors(Machine machine);
        void PerformHealthCheckTreatingExceptionsAsWarnings(Machine machine);
        void PerformHealthCheck(Machine machine, ExceptionHandling exceptionHandling, System.Action<ITarget, Machine> customAction);
    }
}
