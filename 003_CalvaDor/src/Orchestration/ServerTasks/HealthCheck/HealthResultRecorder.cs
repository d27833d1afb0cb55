/*
 * Records machine health-check results: each result is kept in memory and written to its
 * deployment target or worker in its own transaction. A health-status-changed event is raised
 * after commit when the new status differs from the stored one. The collected results later decide
 * overall success and feed a summary log grouped by status. MachineHealthResult is built either
 * from a health script's output variables or from the exception that ended the check. Its upgrade
 * status is judged against the bundled Tentacle version read once at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using CalvaDor.Web.Routes.Web;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthResultRecorder : IHealthResultRecorder
    {
        /// <summary>
        /// Versions from 2.0.0 up to, but not including, this one are reported as TooOld; versions
        /// below major 2 skip that check.
        /// </summary>
        private static readonly IVersion MinimumCompatibleVersion = VersionFactory.CreateSemanticVersion("3.0.0");

        private readonly IDomainEventService domainEventService;
        private readonly IOctopusRelationalStore store;
        private readonly string latestTentacleVersion;
        /// <summary>
        /// ConcurrentBag lets Record add results from several threads at once; Results returns an
        /// array snapshot, so later additions do not change a collection already handed out.
        /// </summary>
        public IReadOnlyCollection<MachineHealthResult> Results => results.ToArray();
        private readonly ConcurrentBag<MachineHealthResult> results = new ConcurrentBag<MachineHealthResult>();
        private readonly ILog log = Log.Octopus();

        public HealthResultRecorder(IDomainEventService domainEventService, IOctopusRelationalStore store, IBundledPackageStore bundledPackageStore)
        {
            this.domainEventService = domainEventService;
            this.store = store;
            try
            {
                latestTentacleVersion = bundledPackageStore.GetVersion(BundledPackage.Tentacle);
            }
            catch (System.IO.FileNotFoundException)
            {
                // A missing bundled Tentacle package leaves 0.0.0 as the latest version instead of
                // failing construction.
                latestTentacleVersion = "0.0.0";
            }
        }

        /// <summary>
        /// The result is kept in memory before saving, so it counts toward WasSuccessful and
        /// LogSummary even when the machine has since been removed and the save returns early.
        /// </summary>
        public void Record(MachineHealthResult result)
        {
            log.Verbose("Recording health check results");
            results.Add(result);
            SaveResult(result);
        }

        private void SaveResult(MachineHealthResult result)
        {
            bool stateChanged;
            Machine machine;

            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "HealthResultRecorder.SaveResult"))
            {
                // Find the machine in a transaction
                var freshMachine = (Machine) transaction.Load<DeploymentTarget>(result.Id) ?? transaction.Load<Core.Model.Machines.Workers.Worker>(result.Id);
                // Declared outside the using block so the event raised after commit can still use
                // it. Deployment targets are searched first, and workers only when no target has
                // the id.
                machine = freshMachine;
                if (machine == null)
                {
                    // For a missing machine nothing is updated or committed and no event is
                    // raised.
                    log.Warn($"Could not find a machine with id {result.Id} to update.");
                    return; // Sorry, was here while a request came in to remove the machine
                }

                // check if the state has changed
                stateChanged = machine.Health?.Status != result.State;

                // stateChanged must be computed before this call, because ApplyResult overwrites
                // the machine's health. A machine with no Health yet counts as changed.
                ApplyResult(machine, result);
                transaction.Update(machine);

                transaction.Commit();
            }

            // Don't emit this event while in a transaction, because it might cause an event subscriber
            // in the cluster to try to read something from the database only to deadlock because this
            // transaction hasn't been committed yet (the transaction will be held up by this thread while
            // waiting on notification delivery to complete, and the subscriber will block on the transaction
            // because it introduces contention).
            if (stateChanged)
                domainEventService.RaiseMachineEvent(MachineEventType.HealthStatusChanged, machine, result.Details);
        }

        /// <summary>
        /// True when no recorded result is flagged CausesHealthCheckToFail, including when nothing
        /// has been recorded.
        /// </summary>
        public bool WasSuccessful()
        {
            return !results.Any(r => r.CausesHealthCheckToFail);
        }

        /// <summary>
        /// Logs recorded results under Online, Online with warnings, Unhealthy and Offline headings
        /// and skips empty groups. The two failing groups show the first line of Details trimmed to
        /// 80 characters instead of the version. A result in any other state is not listed.
        /// </summary>
        public void LogSummary()
        {
            void LogCategory(IReadOnlyCollection<MachineHealthResult> machineHealthResults, string heading, Func<MachineHealthResult, string> messageText)
            {
                if (machineHealthResults.Count > 0)
                {
                    log.Info(heading);
                    foreach (var machineHealthResult in machineHealthResults)
                        log.Info(messageText(machineHealthResult));
                }
            }

            var onlineMachines = results.Where(r => r.State == MachineStatus.Online).ToList();
            LogCategory(onlineMachines, "Online:", x => $" - {x.Description}, running version {x.Version}");

            var onlineMachinesWithWarnings = results.Where(r => r.State == MachineStatus.OnlineWithWarnings).ToList();
            LogCategory(onlineMachinesWithWarnings, "Online, has warnings:", x => $" - {x.Description}, running version {x.Version}");

            var unhealthyMachines = results.Where(r => r.State == MachineStatus.Unhealthy).ToList();
            LogCategory(unhealthyMachines, "Unhealthy:", x => $" - {x.Description}, error: {x.Details.FirstLineTrimmedTo(80)}");

            var offlineMachines = results.Where(r => r.State == MachineStatus.Offline).ToList();
            LogCategory(offlineMachines, "Offline:", x => $" - {x.Description}, error: {x.Details.FirstLineTrimmedTo(80)}");
        }

        private void ApplyResult(Machine freshMachine, MachineHealthResult result)
        {
            // An offline result goes only to Offline(); the result's version, Calamari flag,
            // certificate algorithm and OS details are not passed to the machine.
            if (result.State == MachineStatus.Offline)
            {
                freshMachine.Offline();
                return;
            }

            var upgradeStatus = GetUpgradeStatus(result);

            freshMachine.Online(result.State, result.Version, upgradeStatus, result.HasLatestCalamariVersion, result.CertificateSignatureAlgorithm, result.OperatingSystemDetails);
        }

        private UpgradeStatus GetUpgradeStatus(MachineHealthResult result)
        {
            // With no reported version, or no known latest version, the machine is treated as up
            // to date.
            if (result.Version == null || string.IsNullOrEmpty(latestTentacleVersion))
            {
                return UpgradeStatus.OK;
            }

            // Example: 2.6.1 is at least major 2 and below 3.0.0, so it is TooOld; 1.4.0 skips
            // this check and falls through to the comparison with the latest version.
            if (result.Version.Major >= 2 && result.Version.CompareTo(MinimumCompatibleVersion) < 0)
            {
                return UpgradeStatus.TooOld;
            }

            // Example: with a bundled version of 6.3.0, a reported 6.1.2 is Required, while 6.3.0
            // or later is OK.
            if (result.Version.CompareTo(VersionFactory.CreateSemanticVersion(latestTentacleVersion)) < 0)
            {
                return UpgradeStatus.Required;
            }

            return UpgradeStatus.OK;
        }
    }

    /// <summary>
    /// One machine's health-check outcome; the private constructor means outside code builds
    /// instances through FromScriptResult or FromException.
    /// </summary>
    public class MachineHealthResult
    {
        public  OperatingSystemDetails                    OperatingSystemDetails         { get; set; } = new OperatingSystemDetails();
        private MachineHealthResult() {}
        public  string                                    Id                             { get; set; }
        public  MachineStatus                             State                          { get; set; }
        public  IVersion                                  Version                        { get; set; }
        public  string                                    CertificateSignatureAlgorithm  { get; set; }
        public  bool                                      HasLatestCalamariVersion       { get; set; }
        public  string                                    Details                        { get; set; }
        public  string                                    Description                    { get; set; }
        public  bool                                      CausesHealthCheckToFail        { get; set; }

        /// <summary>
        /// Starts as Online and fills each field only when the script emitted the matching output
        /// variable. Missing outputs leave Version, Details and the certificate algorithm null and
        /// the OS details at their defaults. A HasWarnings value of true downgrades the state to
        /// OnlineWithWarnings.
        /// </summary>
        public static MachineHealthResult FromScriptResult(Machine machine, ScriptResult result, MachineRoutes machineRoutes)
        {
            var healthResult = new MachineHealthResult
            {
                Id          = machine.Id,
                Description = Describe(machine, machineRoutes),
                State       = MachineStatus.Online
            };

            if (result.OutputVariables.TryGetValue("TentacleVersion", out var tentacleVersion))
            {
                healthResult.Version = VersionFactory.CreateSemanticVersion(tentacleVersion.Value);
            }

            if (result.OutputVariables.TryGetValue("OSName", out var osName))
            {
                healthResult.OperatingSystemDetails.Name = osName.Value;
            }

            if (result.OutputVariables.TryGetValue("OSVersion", out var osVersion))
            {
                healthResult.OperatingSystemDetails.Version = osVersion.Value;
            }

            if (result.OutputVariables.TryGetValue("ShellName", out var shellName))
            {
                healthResult.OperatingSystemDetails.ShellName = shellName.Value;
            }

            if (result.OutputVariables.TryGetValue("ShellVersion", out var shellVersion))
            {
                healthResult.OperatingSystemDetails.ShellVersion = shellVersion.Value;
            }

            if (result.OutputVariables.TryGetValue("TentacleCertificateSignatureAlgorithm", out var signature))
            {
                healthResult.CertificateSignatureAlgorithm = signature.Value;
            }

            var hasWarnings = GetBooleanVariableOrDefault(result, Core.Variables.SpecialVariables.HasWarnings, "false");
            healthResult.State = hasWarnings ? MachineStatus.OnlineWithWarnings : healthResult.State;

            if (result.OutputVariables.TryGetValue(Core.Variables.SpecialVariables.HealthCheckMessages, out var checkMessages))
            {
                healthResult.Details = checkMessages.Value;
            }

            // A script that does not report the Calamari check is taken to have the latest
            // version.
            var hasLatest = GetBooleanVariableOrDefault(result, Core.Variables.SpecialVariables.HasLatestCalamariVersion, "true");
            healthResult.HasLatestCalamariVersion = hasLatest;

            return healthResult;
        }

        /// <summary>
        /// bool.Parse accepts only true or false, ignoring case and surrounding whitespace, and
        /// throws on any other output value.
        /// </summary>
        static bool GetBooleanVariableOrDefault(ScriptResult result, string variableName, string defaultValue)
        {
            return bool.Parse(result.OutputVariables.TryGetValue(variableName, out var variable) ? variable.Value : defaultValue);
        }

        /// <summary>
        /// Starts as Unhealthy. Details come from the script's health-check messages when a script
        /// result exists and carries them, and otherwise from the pretty-printed exception. Halibut
        /// client exceptions and SSH connection exceptions are classed as Offline instead.
        /// </summary>
        public static MachineHealthResult FromException(Machine machine, ScriptResult scriptResult, MachineRoutes machineRoutes, Exception ex)
        {
            var healthResult = new MachineHealthResult
            {
                Id = machine.Id,
                Description = Describe(machine, machineRoutes),
                State = MachineStatus.Unhealthy
            };

            if (scriptResult != null && scriptResult.OutputVariables.TryGetValue(Core.Variables.SpecialVariables.HealthCheckMessages, out var checkMessages))
            {
                healthResult.Details = checkMessages.Value;
            }
            else
            {
                healthResult.Details = ex.PrettyPrint();
            }

            if (ex is Halibut.HalibutClientException || ex is SshEndpointConnectionException)
            {
                healthResult.State = MachineStatus.Offline;
            }

            return healthResult;
        }

        /// <summary>
        /// Builds a markdown link to the machine's page from the Show route template. An
        /// offline-drop endpoint whose destination is an artifact is shown without endpoint text;
        /// any other endpoint is appended after "at".
        /// </summary>
        private static string Describe(Machine machine, MachineRoutes machineRoutes)
        {
            var url = Core.Util.UrlTemplate.Resolve(machineRoutes.Show, new {id = machine.Id});
            if (machine.Endpoint is Core.Model.Machines.Endpoints.OfflineDropEndpoint offlineDrop && offlineDrop.Destination.DestinationType == Core.Resources.Endpoints.OfflineDropDestinationType.Artifact) return $"[{machine.Name}]({url})";
            return $"[{machine.Name}]({url}) at {machine.Endpoint}";
        }
    }
}
