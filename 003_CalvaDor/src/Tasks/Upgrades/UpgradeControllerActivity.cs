/*
 * Upgrades enabled machines flagged NeedsUpgrading to the Tentacle package matching the server
 * assembly's file version. Execute loads the package and machines, removes duplicate endpoints,
 * builds one child upgrade message per endpoint and awaits them together through the runtime.
 * Cancellation is checked once before the children run and once after. Non-null child results then
 * clear NeedsUpgrading on machines whose URI matched a success. After that, every result is logged
 * and the activity fails if any result failed.
 */
namespace CalvaDor.Tasks.Upgrades
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Core.Indexes;
    using Core.Model;
    using Core.Persistance;
    using Octopus.Core;
    using Raven.Client;
    using Shared;
    using Shared.Activities;
    using Shared.Packages;

    public class UpgradeControllerActivity : Activity<UpgradeControllerActivity.Message>
    {
        readonly IUnitOfWorkFactory unitOfWork;
        readonly ITentaclePackageLocator packageLocator;

        public UpgradeControllerActivity(IUnitOfWorkFactory unitOfWork, ITentaclePackageLocator packageLocator)
        {
            this.unitOfWork = unitOfWork;
            this.packageLocator = packageLocator;
        }

        public override async System.Threading.Tasks.Task Execute(Message message)
        {
            var package = GetPackageToUpload();

            var machines = GetMachinesToUpgrade();
            // Distinct uses MachineEndpoint's equality, so machine records sharing an equal
            // endpoint get a single upgrade message.
            var machineEndpoints = machines.Select(x => x.Endpoint).Distinct().ToArray();

            DumpMachinesToUpgrade(machineEndpoints);

            EnsureNotCanceled();

            var upgradeMessages = machineEndpoints
                .Select(machine => new UpgradeTentacleActivity.Message
                {
                    Name = "Upgrade Tentacle: " + machine,
                    MachineToUpgrade = machine,
                    Package = package
                }).ToList();

            Log.Info("Performing upgrade of all Tentacles");
            // ToList above keeps these exact message instances, which are read back for Result; a
            // lazy Select would build fresh messages with null results.
            await Runtime.Execute(upgradeMessages);

            EnsureNotCanceled();

            // Messages left without a Result are dropped, so they are neither marked up to date
            // nor reported as failures.
            var results = upgradeMessages
                .Select(x => x.Result)
                .Where(x => x != null)
                .ToList();

            // Runs before DumpResults, so successes are recorded even when a failure then makes
            // DumpResults throw.
            MarkMachinesUpToDate(machines, results);
            DumpResults(results);
            Log.Info("Upgrade complete");
        }

        void MarkMachinesUpToDate(IEnumerable<Machine> machines, List<UpgradeResult> results)
        {
            unitOfWork.InSession(session =>
            {
                // Example: a success for URI A and a failure for URI B yield only the id of the
                // machine with URI A.
                var machineIds = machines.Where(m => results.Any(x => x.Success && x.TentacleUri == m.Uri)).Select(x => x.Id).ToArray();

                foreach (var machine in machines)
                {
                    // A successful result counts as a match when its URI equals the
                    // machine's URI.
                    if (!results.Any(x => x.Success && x.TentacleUri == machine.Uri))
                        continue;

                    machine.NeedsUpgrading = false;
                }

                // The patch clears NeedsUpgrading only for machines with a successful result.
                session.TempStorePatch<Machine>(session.TempStoreQuery<MachinesByNeedUpgrade.Result, MachinesByNeedUpgrade>().Where(x => x.MachineId.In(machineIds)),
                                            x => x.NeedsUpgrading = false);
            });
        }

        void DumpMachinesToUpgrade(IEnumerable<MachineEndpoint> machines)
        {
            Log.Debug("The following Tentacles will be upgraded:");
            foreach (var machine in machines)
            {
                Log.Debug(" - " + machine.Uri + " (thumbprint: " + machine.Thumbprint + ")");
            }
        }

        void DumpResults(IList<UpgradeResult> results)
        {
            var successfulDeployments = results.Where(r => r.Success);

            Log.Info("The following Tentacles were upgraded:");
            foreach (var success in successfulDeployments)
            {
                Log.Info(" - " + success.TentacleUri + " to " + success.Version);
            }

            // With no failures, including an empty list, nothing further is logged and no
            // exception is thrown.
            if (results.All(x => x.Success)) return;

            var failedDeployments = results.Where(r => !r.Success);

            Log.Info("The following Tentacles could not be upgraded:");
            foreach (var fail in failedDeployments)
            {
                Log.Info(" - " + fail.TentacleUri + " failed: " + fail.Error.Message);
            }

            throw new ActivityFailedException("One or more Tentacles were not able to be upgraded. Please see the output log for details.");
        }

        List<Machine> GetMachinesToUpgrade()
        {
            List<Machine> machines = null;
            unitOfWork.InSession(session =>
                                {
                                    // Include asks the session to prefetch the machine documents
                                    // for the per-row Load calls. Only enabled machines with
                                    // NeedsUpgrading true are kept.
                                    machines = session.Query<MachinesByEnvironment.Result, MachinesByEnvironment>()
                                        .AsProjection<MachinesByEnvironment.Result>()
                                        .Include(m => m.MachineId)
                                        .FetchAll()
                                        .Select(e => session.Load<Machine>(e.MachineId))
                                        .Where(m => !m.Disabled)
                                        .Where(x => x.NeedsUpgrading == true && !x.Disabled)
                                        .ToList();
                                });

            return machines;
        }

        StoredPackage GetPackageToUpload()
        {
            // The server's own file version picks the package, so Tentacles are upgraded to the
            // server's build.
            var serverVersion = typeof (UpgradeControllerActivity).Assembly.GetFileVersion();
            var package = packageLocator.GetTentaclePackage(serverVersion);

            Log.Info("Tentacle package is: " + package);
            return package;
        }

        /// <summary>
        /// The new modifier hides any inherited member named Message. This class is the message
        /// type passed to Activity&lt;&gt; above.
        /// </summary>
        public new class Message : StartControllerMessage
        {
        }
    }
}
