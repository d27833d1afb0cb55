/*
 * Runs connectivity checks and full health checks against one machine and records a health result
 * for each run. Each check creates a target from the machine through the target factory and runs a
 * script on it. A successful script result is turned into a MachineHealthResult and passed to
 * ResultRecorder. A failure goes through HandleException, which still records a result built from
 * the exception, except that a timeout during a full health check records nothing. A full health
 * check may also replace its result with the outcome of a Calamari update, depending on the
 * machine policy. After the try/catch of either check, the unavailable-machine removal policy is
 * applied to the machine id.
 */
using System;
using Octopus.Core.Model.Machines;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Web.Routes.Web;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    /// <summary>
    /// The convenience methods only fix the exceptionHandling argument, and the general forms
    /// default to treating exceptions as errors.
    /// </summary>
    public interface IHealthCheckService
    {
        void PerformConnectivityCheckTreatingExceptionsAsErrors(Machine machine);
        void PerformConnectivityCheckTreatingExceptionsAsWarnings(Machine machine);
        void PerformConnectivityCheck(Machine machine, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors);

        void PerformHealthCheckTreatingExceptionsAsErrors(Machine machine);
        void PerformHealthCheckTreatingExceptionsAsWarnings(Machine machine);
        /// <summary>
        /// customAction, when given, runs against the freshly created target before the health
        /// script is invoked.
        /// </summary>
        void PerformHealthCheck(Machine machine, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors, Action<ITarget, Machine> customAction = null);
    }

    public class HealthCheckService : IHealthCheckService
    {
        public IHealthResultRecorder ResultRecorder { get; }
        private readonly IMachineService machineService;
        private readonly ITargetFactory targetFactory;
        private readonly IHealthCheckCleanUnavailableMachines cleanUnavailable;
        private readonly MachineRoutes machineRoutes;
        /// <summary>
        /// Decides whether an exception counts as transient; combined with the machine policy, this
        /// lets HandleException downgrade an offline machine to an informational message.
        /// </summary>
        private readonly Nevermore.Transient.ITransientErrorDetectionStrategy transientErrorDetector = new Plumbing.TargetTransientErrorDetectionStrategy();
        readonly ILog log = Shared.Diagnostics.Log.Octopus();

        public HealthCheckService(ITargetFactory targetFactory, IMachineService machineService, IHealthResultRecorder healthResultRecorder, IHealthCheckCleanUnavailableMachines cleanUnavailable, MachineRoutes machineRoutes)
        {
            this.targetFactory = targetFactory;
            this.machineService = machineService;
            ResultRecorder = healthResultRecorder;
            this.cleanUnavailable = cleanUnavailable;
            this.machineRoutes = machineRoutes;
        }

        public void PerformConnectivityCheckTreatingExceptionsAsErrors(Machine machine)
        {
            PerformConnectivityCheck(machine, ExceptionHandling.TreatExceptionsAsErrors);
        }

        public void PerformConnectivityCheckTreatingExceptionsAsWarnings(Machine machine)
        {
            PerformConnectivityCheck(machine, ExceptionHandling.TreatExceptionsAsWarnings);
        }

        public void PerformConnectivityCheck(Machine machine, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors)
        {
            // Declared outside the try so that HandleException still gets the script output when a
            // later call in the try throws after the script ran; it stays null if creating the
            // target or running the check throws first.
            ScriptResult scriptResult = null;
            try
            {
                var target = targetFactory.CreateTarget(machine);

                log.Verbose("Checking connectivity to machine");

                scriptResult = target.CheckConnectivity();
                scriptResult.EnsureSuccessful();

                ResultRecorder.Record(MachineHealthResult.FromScriptResult(machine, scriptResult, machineRoutes));

                log.Info("The machine is online");
            }
            catch (Exception ex)
            {
                HandleException(machine, scriptResult, ex, exceptionHandling);
            }

            // Sits after the try/catch, so it runs for successful checks and handled failures
            // alike.
            cleanUnavailable.ApplyMachinePolicyForRemoval(machine.Id);
        }

        public void PerformHealthCheckTreatingExceptionsAsErrors(Machine machine)
        {
            PerformHealthCheck(machine, ExceptionHandling.TreatExceptionsAsErrors, customAction: null);
        }

        public void PerformHealthCheckTreatingExceptionsAsWarnings(Machine machine)
        {
            PerformHealthCheck(machine, ExceptionHandling.TreatExceptionsAsWarnings, customAction: null);
        }

        public void PerformHealthCheck(Machine machine, ExceptionHandling exceptionHandling = ExceptionHandling.TreatExceptionsAsErrors, Action<ITarget, Machine> customAction = null)
        {
            ScriptResult scriptResult = null;
            try
            {
                scriptResult = InvokeHealthCheck(machine, customAction);
                scriptResult.EnsureSuccessful();

                var healthResult = MachineHealthResult.FromScriptResult(machine, scriptResult, machineRoutes);

                // Passed by ref because an update replaces healthResult with the update script's
                // result; when no update runs, the health-check result is recorded unchanged.
                EnsureCalamariIsUpdated(machine, ref healthResult);

                ResultRecorder.Record(healthResult);
            }
            catch (TimeoutException)
            {
                // A timeout anywhere in the try, including during a Calamari update, records no
                // health result, so the machine keeps its previous status and the rules in
                // HandleException are not applied.
                log.Warn("Unable to check the machine's health.  The health status for this machine will not be updated.");
            }
            catch (Exception ex)
            {
                HandleException(machine, scriptResult, ex, exceptionHandling);
            }

            cleanUnavailable.ApplyMachinePolicyForRemoval(machine.Id);
        }

        /// <summary>
        /// Three outcomes are checked in order. A transient error on a machine whose policy allows
        /// skipping is logged as info only. Otherwise TreatExceptionsAsWarnings logs a warning.
        /// Otherwise the error is logged as fatal and the result is flagged so the health check
        /// fails. In every case the full exception is logged verbosely and a result built from the
        /// exception is recorded.
        /// </summary>
        void HandleException(Machine machine, ScriptResult scriptResult, Exception ex, ExceptionHandling exceptionHandling)
        {
            var healthResult = MachineHealthResult.FromException(machine, scriptResult, machineRoutes, ex);

            if (transientErrorDetector.IsTransient(ex) && machineService.CanMachineBeSkippedDuringHealthCheck(machine))
                log.Info("Attempted to contact the target machine but it was offline and its machine policy allows skipping offline machines.");
            else if (exceptionHandling == ExceptionHandling.TreatExceptionsAsWarnings)
                log.Warn(ex.PrettyPrint(false));
            else
            {
                log.Fatal(ex.PrettyPrint(false));
                healthResult.CausesHealthCheckToFail = true;
            }
            log.Verbose(ex);
            ResultRecorder.Record(healthResult);
        }

        /// <summary>
        /// A new target is created on each call, and customAction receives the same target instance
        /// that then runs CheckHealth.
        /// </summary>
        ScriptResult InvokeHealthCheck(Machine machine, Action<ITarget, Machine> customAction = null)
        {
            var target = targetFactory.CreateTarget(machine);

            if (customAction != null)
                customAction(target, machine);

            log.Verbose("Performing health check on machine");

            return target.CheckHealth();
        }

        /// <summary>
        /// The decision order is: already on the latest version means nothing to do. A machine with
        /// no Health yet whose policy allows install on first check is updated. Otherwise a policy
        /// allowing updates on any check updates it. Otherwise the original result is kept. A new
        /// machine whose policy forbids first-check install therefore still falls through to the
        /// any-check rule.
        /// </summary>
        void EnsureCalamariIsUpdated(Machine machine, ref MachineHealthResult healthResult)
        {
            if (healthResult.HasLatestCalamariVersion)
                return;

            log.Verbose("Checking if Calamari should be installed or updated");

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

            // Uses a freshly created target, and the update script's result becomes the health
            // result that the caller records.
            var updateCalamariResult = targetFactory.CreateTarget(machine).UpdateCalamari();

            healthResult = MachineHealthResult.FromScriptResult(machine, updateCalamariResult, machineRoutes);
        }
    }
}
