/*
 * Turns an exception raised during one machine's health check into a MachineHealthResult. The
 * failure detector decides whether the exception fails the check. Output variables are taken from
 * the exception when it carries a handler result, and the result is built by FromException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class MachineHealthCheckExceptionHandler : IMachineHealthCheckExceptionHandler
    {
        readonly IFailureDetector failureDetector;

        public MachineHealthCheckExceptionHandler(IFailureDetector failureDetector)
        {
            this.failureDetector = failureDetector;
        }

        public async Task<MachineHealthResult> Handle(Machine machine, Exception exception, ExceptionHandling exceptionHandling, CancellationToken cancellationToken)
        {
            var shouldFail = await failureDetector.DoesExceptionFailHealthCheck(exception, machine, exceptionHandling, cancellationToken);
            // Only ActionHandlerFailedException carries output variables; other exceptions, or a
            // null variable set, fall back to an empty dictionary.
            var outputVariables = (exception as ActionHandlerFailedException)?.Result.OutputVariables ?? new Dictionary<string, OutputVariable>();
            var result = MachineHealthResult.FromException(machine, outputVariables, exception, shouldFail);
            return result;
        }
    }
}
