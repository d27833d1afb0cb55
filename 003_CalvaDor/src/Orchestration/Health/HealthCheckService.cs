/*
 * Runs connectivity checks and health checks against a machine through a worker created for each
 * call, and records one MachineHealthResult per check through ResultRecorder. Both public check
 * paths catch exceptions and pass them to HandleException. HandleException chooses between info,
 * warning and fatal logging and decides whether the result fails the overall health check. The one
 * case where nothing is recorded is a TimeoutException during a health check. A successful health
 * check can be followed by EnsureCalamariIsUpdated, which may run an update script and replace the
 * recorded result with that script's result.
 */
using System;
using Nevermore.Transient;
using Octopus.Core.Model.Environments;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Worker;
using Octopus.Worker.Scripting;

namespace CalvaDor.Orchestration.Health
{
    public class HealthCheckService : IHealthCheckService
    {
        private readonly IMachineService machineService;
        private readonly IWorkerFactory workerFactory;
        public IHealthResultRecorder ResultRecorder { get; }
        /// <summary>
        /// Used only in HandleException: a transient error on a machine whose policy allows
        /// skipping is logged as info instead of as a warning or a fatal error.
        /// </summary>
        private readonly ITransientErrorDetectionStrategy transientErrorDetector = new WorkerTransientErrorDetectionStrategy();

        private readonly ILog log = Shared.Diagnostics.Log.Octopus();

        public HealthCheckService(
            IWorkerFactory workerFactory,
            IMachineService machineService,
            IHealthResultRecorder healthResultRecorder)
        {
            this.workerFactory = workerFactory;
            this.machineService = machineService;
            ResultRecorder = healthResultRecorder;
        }

        public void PerformConnectivityCheckTreatingExceptionsAsErrors(Machine machine)
        {
            PerformConnectivityCheck(machine, ExceptionHandling.TreatExceptionsAsErrors);
        }

        public void PerformConnectivityCheckTreatingExceptionsAsWarnings(Machine machine)
        {
            PerformConnectivityCheck(machine, ExceptionHandling.TreatExceptionsAsWarnings);
        }

        /// <summary>
        /// Creates a worker, runs its connectivity script and records the result. Any exception,
        /// including one from EnsureSuccessful, goes to HandleException, which also records a
        /// result, so something is recorded whether or not the check succeeds.
        /// </summary>
        public void PerformConnectivityCheck(
            Machine machine,
            ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
        {
            // Declared outside the try so HandleException receives the script output when
            // CheckConnectivity returned before the failure. It is null when worker creation or
            // the call itself threw.
            ScriptResult result = null;

            try
            {
                var worker = workerFactory.CreateWorker(machine);

                log.Verbose("Checking connectivity to machine");

                result = worker.CheckConnectivity();

                result.EnsureSuccessful();

                ResultRecorder.Record(MachineHealthResult.FromScriptResult(machine, result));

                log.Info("The machine is online");
            }
            catch (Exception ex)
            {
                HandleException(machine, result, ex, exceptionHandling);
            }
        }

        public void PerformHealthCheckTreatingExceptionsAsErrors(Machine machine)
        {
            PerformHealthCheck(machine, ExceptionHandling.TreatExceptionsAsErrors);
        }

        public void PerformHealthCheckTreatingExceptionsAsWarnings(Machine machine)
        {
            PerformHealthCheck(machine, ExceptionHandling.TreatExceptionsAsWarnings);
        }

        /// <summary>
        /// customAction runs on the worker before CheckHealth (see InvokeHealthCheck). Unlike the
        /// connectivity check, a TimeoutException is only logged and nothing is recorded, so the
        /// machine keeps its previous health status.
        /// </summary>
        public void PerformHealthCheck(
            Machine machine,
            ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors,
            Action<IWorker, Machine> customAction = null)
        {
            ScriptResult result = null;

            try
            {
                result = InvokeHealthCheck(machine, customAction);

                result.EnsureSuccessful();

                var healthResult = MachineHealthResult.FromScriptResult(machine, result);

                // Machine has health check but running on old version
                EnsureCalamariIsUpdated(machine, ref healthResult);

                // Holds either the health check's own result or, if EnsureCalamariIsUpdated ran an
                // update, the update script's result.
                ResultRecorder.Record(healthResult);
            }
            catch (TimeoutException)
            {
                // This catch must come before the general one. It leaves the recorded health
                // untouched instead of marking the machine as failed.
                log.Warn("Unable to check the machine's health.  The health status for this machine will not be updated.");
            }
            catch (Exception ex)
            {
                HandleException(machine, result, ex, exceptionHandling);
            }
        }

        /// <summary>
        /// Builds a failure result from the exception and any partial script output, then takes the
        /// first matching outcome. A transient error on a skippable machine is only logged as info.
        /// Otherwise warnings mode logs a warning. Otherwise the error is logged as fatal and the
        /// result is flagged to fail the health check. Every branch records the result.
        /// </summary>
        private void HandleException(Machine machine, ScriptResult scriptResult, Exception ex, ExceptionHandling exceptionHandling)
        {
            var healthResult = MachineHealthResult.FromException(machine, scriptResult, ex);

            // Both conditions are needed: a transient error on a machine whose policy does not
            // allow skipping falls through to the warning or fatal branch.
            if (transientErrorDetector.IsTransient(ex) && machineService.CanMachineBeSkippedDuringHealthCheck(machine))
            {
                log.Info("Attempted to contact the target machine but it was offline and its machine policy allows skipping offline machines.");
            }
            else if (exceptionHandling == ExceptionHandling.TreatExceptionsAsWarnings)
            {
                log.Warn(ex.PrettyPrint(false));
            }
            else
            {
                log.Fatal(ex.PrettyPrint(false));
                // Only this branch marks the result as failing the health check.
                healthResult.CausesHealthCheckToFail = true;
            }

            log.Verbose(ex);

            ResultRecorder.Record(healthResult);
        }

        /// <summary>
        /// Creates a fresh worker for each call. When customAction is given, it runs against that
        /// same worker before CheckHealth, so any setup it does applies to the health check.
        /// </summary>
        private ScriptResult InvokeHealthCheck(Machine machine, Action<IWorker, Machine> customAction = null)
        {
            var worker = workerFactory.CreateWorker(machine);

            if (customAction != null)
            {
                customAction(worker, machine);
            }

            log.Verbose("Performing health check on machine");

            return worker.CheckHealth();
        }

        /// <summary>
        /// Takes the result by ref because it may replace it, and returns at once when the latest
        /// version is present. An update runs in two cases: on a never-checked machine (Health
        /// null) whose policy allows installing on the first check, or on any machine whose policy
        /// allows updates at any check. Otherwise it only logs and keeps the original result.
        /// </summary>
        private void EnsureCalamariIsUpdated(Machine machine, ref MachineHealthResult healthResult)
        {
            if (healthResult.HasLatestCalamariVersion)
            {
                return;
            }

            log.Verbose("Checking if Calamari should be installed or updated");

            // Example: a new machine whose policy disallows first-check installs but allows
            // updates at any time still gets updated through the second branch.
            if (machine.Health == null && machineService.CanCalamariBeUpdatedOnFirstHealthCheck(machine))
            {
                log.Info("Detected a new machine.  Installing Calamari because the machine policy allows installation on new machines.");
            }
            else if (machineService.CanCalamariBeUpdatedOnAnyHealthCheck(machine))
            {
                log.Info("Calamari is missing or out of date.  Automatically installing Calamari because the machine policy allows updates at any time.");
            }
            else
            {
                log.Info("Calamari is missing or out of date and will be installed when the machine is the target of a deployment.");
                return;
            }

            // A separate worker runs the update. An exception here reaches PerformHealthCheck's
            // catch, which records a failure built from the health check's script result.
            var result = workerFactory.CreateWorker(machine).UpdateCalamari();
            healthResult = MachineHealthResult.FromScriptResult(machine, result);
        }
    }
}
