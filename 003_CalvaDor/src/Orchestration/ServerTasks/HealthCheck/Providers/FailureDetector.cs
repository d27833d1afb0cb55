/*
 * Decides whether an exception raised while health-checking a machine marks the check as failed.
 * It logs to the current task log, and for lease timeouts it also logs to the root server task
 * log.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class FailureDetector : IFailureDetector
    {
        private readonly ITaskLogStackFactory taskLogStackFactory;
        private readonly IMachineService machineService;

        public FailureDetector(ITaskLogStackFactory taskLogStackFactory, IMachineService machineService)
        {
            this.taskLogStackFactory = taskLogStackFactory;
            this.machineService = machineService;
        }

        /// <summary>
        /// A null exception means no failure. Otherwise the checks run in order. A transient error
        /// on a machine whose policy allows skipping is logged as info and ignored. In warnings
        /// mode the exception is logged as a warning and ignored. Any remaining exception is logged
        /// as fatal, with full detail at verbose level, and the method returns true.
        /// </summary>
        public async Task<bool> DoesExceptionFailHealthCheck(Exception exception, Machine machine, ExceptionHandling exceptionHandling, CancellationToken cancellationToken)
        {
            if (exception == null) return false;
            var taskLog = taskLogStackFactory.PeekTaskLog();
            var serverTaskLog = taskLogStackFactory.PeekRootTaskLog();

            // The transient test comes first, so the machine service is queried only for transient
            // errors.
            if (
                TargetTransientErrorDetectionStrategy.IsTransient(exception)
                && await machineService.CanMachineBeSkippedDuringHealthCheck(machine, cancellationToken)
                )
            {
                taskLog.Info("Attempted to contact the target machine but it was offline and its machine policy allows skipping offline machines.");
                return false;
            }

            if (exceptionHandling == ExceptionHandling.TreatExceptionsAsWarnings)
            {
                taskLog.Warn(exception.PrettyPrint());
                return false;
            }

            // A lease timeout is recognised only by a ControlledFailureException whose message
            // starts with "Leasing timeout". The extra root-log error does not change the result.
            if (exception is ControlledFailureException && exception.Message.StartsWith("Leasing timeout"))
            {
                serverTaskLog.Error($"Failed to lease a dynamic worker to perform the health check. The leasing timeout elapsed prior to obtaining a release.");
            }

            taskLog.Fatal(exception.PrettyPrint());
            taskLog.Verbose(exception);
            return true;
        }
    }
}
