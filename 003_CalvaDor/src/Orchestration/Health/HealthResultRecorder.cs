/*
 * Collects per-machine health check results, writes each one to its machine record and answers
 * whether the whole check passed. Results go into a ConcurrentBag so that Record can be called
 * from several threads at once. Each Record persists in its own transaction and raises a
 * HealthCheckCompleted event only when the stored status changed. WasSuccessful, LogSummary and
 * Results all read the accumulated bag, and the upgrade status is derived by comparing the
 * reported version with the bundled Tentacle version.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources.Versioning;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Nevermore;

namespace CalvaDor.Orchestration.Health
{
    public class HealthResultRecorder : IHealthResultRecorder
    {
        private readonly IDomainEventService domainEventService;
        private readonly IRelationalStore store;
        /// <summary>
        /// Version of the bundled Tentacle package, read once at construction; it becomes "0.0.0"
        /// when the package file is missing.
        /// </summary>
        private readonly string latestTentacleVersion;
        private readonly ConcurrentBag<MachineHealthResult> results = new ConcurrentBag<MachineHealthResult>();
        private static readonly SemanticVersion MinimumCompatibleVersion = new SemanticVersion("3.0.0");
        private readonly ILog log = Log.Octopus();

        public HealthResultRecorder(IDomainEventService domainEventService, IRelationalStore store, IBundledPackageStore bundledPackageStore)
        {
            this.domainEventService = domainEventService;
            this.store = store;

            try
            {
                latestTentacleVersion = bundledPackageStore.GetVersion("Tentacle");
            }
            catch(FileNotFoundException)
            {
                latestTentacleVersion = "0.0.0";
            }
        }

        /// <summary>
        /// Returns a snapshot copy of the bag; a ConcurrentBag keeps no insertion order, so results
        /// come back in no fixed order.
        /// </summary>
        public IReadOnlyCollection<MachineHealthResult> Results => results.ToArray();

        public void Record(MachineHealthResult result)
        {
            log.Verbose($"Recording health check results");

            // The result is kept in memory before saving, so it still counts toward WasSuccessful
            // and the summary even if its machine is not found.
            results.Add(result);

            SaveResult(result);
        }

        private void SaveResult(MachineHealthResult result)
        {
            bool wasUpdated;
            Machine machine;
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(HealthResultRecorder)}.{nameof(SaveResult)}"))
            {
                machine = transaction.Load<Machine>(result.Id);

                if (machine is null)
                {
                    log.Warn($"Could not find a machine with id {result.Id} to update.");
                    return;
                }

                // Compared before ApplyResult changes the machine's health; a machine with no
                // Health yet counts as changed.
                wasUpdated = machine.Health?.Status != result.State;

                ApplyResult(machine, result);

                transaction.Update(machine);
                transaction.Commit();
            }

            // The event is raised only after the transaction has committed and been disposed, and
            // only when the status differs.
            if (wasUpdated) domainEventService.RaiseMachineEvent(MachineEventType.HealthCheckCompleted, machine, result.Details);
        }

        public bool WasSuccessful()
        {
            return !results.Any(r => r.CausesHealthCheckToFail);
        }

        public void LogSummary()
        {
            // Only Online and Offline results are listed, so HasWarnings and Unavailable results
            // are left out of the summary.
            var online = results.Where(r => r.State == MachineStatus.Online).ToList();
            var offline = results.Where(r => r.State == MachineStatus.Offline).ToList();

            if (online.Count > 0)
            {
                log.Info("ONLINE:");
                foreach (var result in online)
                {
                    log.Info($" - {result.Description}, running version {result.Version}");
                }
            }
            if (offline.Count > 0)
            {
                log.Info("OFFLINE:");
                foreach (var result in offline)
                {
                    log.Info($" - {result.Description}, error: {result.Details.FirstLineTrimmedTo(80)}");
                }
            }
        }

        private void ApplyResult(Machine freshMachine, MachineHealthResult result)
        {
            // Offline machines are marked through Offline() alone, so no version or upgrade data
            // is written for them. Every other state, including Unavailable, goes through Online
            // with the result's own state.
            if (result.State == MachineStatus.Offline)
            {
                freshMachine.Offline();
                return;
            }

            var upgradeStatus = GetUpgradeStatus(result);
            freshMachine.Online(result.State, result.Version, upgradeStatus, result.HasLatestCalamariVersion, result.CertificateSignatureAlgorithm);
        }

        private UpgradeStatus GetUpgradeStatus(MachineHealthResult result)
        {
            if (result.Version == null || string.IsNullOrEmpty(latestTentacleVersion))
                return UpgradeStatus.NotRequired;

            // Worked examples with a minimum of 3.0.0 and a bundled 4.0.0: 2.6.0 is Required.
            // 1.5.0 skips this rule because its major version is below 2, and it becomes
            // Suggested. 3.2.0 is Suggested, and 4.0.0 is NotRequired.
            if (result.Version.Version.Major >= 2 && result.Version < MinimumCompatibleVersion)
                return UpgradeStatus.Required;

            if (result.Version < new SemanticVersion(latestTentacleVersion))
                return UpgradeStatus.Suggested;

            return UpgradeStatus.NotRequired;
        }
    }
}
