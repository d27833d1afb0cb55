/*
 * Health-checks Tentacle machines on top of the shared machine health provider. It adds how a
 * check result is written back to the machine and how the machine's upgrade state is worked out.
 * GetMachineEntityUpdater takes the Tentacle version reported by the script and compares it with
 * the Tentacle version held in the upgrade package store to get an UpgradeStatus. It wraps both in
 * a TentacleMachineUpdater, which copies operating system details, Calamari state, Tentacle
 * details and the precheck mapped from the execution target onto the machine when it is marked
 * online.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Versioning;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class TentacleHealthProvider : MachineHealthProvider
    {
        readonly ITentacleUpgradePackageStore tentacleUpgradePackageStore;
        readonly ITentacleVersionChecker tentacleVersionChecker;

        public TentacleHealthProvider(
            TentacleHealthCheckScriptLoader scriptLoader,
            IMachineUpdater machineUpdater,
            IFailureDetector failureDetector,
            ICalamariUpdater calamariUpdater,
            IPlatformDeprecationChecker platformDeprecationChecker,
            IUnitOfWorkExecutor executor,
            IAdHocActionDispatcher adHocActionDispatcher,
            ITaskLogStackFactory taskLogStackFactory,
            ITentacleUpgradePackageStore tentacleUpgradePackageStore,
            ITentacleVersionChecker tentacleVersionChecker,
            IEndpointService endpointService,
            IPrecheckServiceMessageProcessor precheckServiceMessageProcessor
        )
            : base(scriptLoader, machineUpdater, failureDetector, calamariUpdater, platformDeprecationChecker, executor,
                adHocActionDispatcher, taskLogStackFactory, endpointService, precheckServiceMessageProcessor)
        {
            this.tentacleUpgradePackageStore = tentacleUpgradePackageStore;
            this.tentacleVersionChecker = tentacleVersionChecker;
        }

        protected override IMachineEntityUpdater GetMachineEntityUpdater(IScriptRunResult scriptResult, ExecutionTargetDetails executionTargetDetails)
        {
            // The upgrade status is computed here, once, from the version the script reported, so
            // the updater holds a fixed value rather than recomputing it later.
            return new TentacleMachineUpdater(scriptResult,
                GetUpgradeStatus(scriptResult.GetTentacleInformation().Version), executionTargetDetails);
        }

        protected override IVersion GetVersion(IScriptRunResult scriptRunResult)
        {
            // A version is returned only when the check reported NeedsUpgrade or
            // NeedsForceUpgrade; any other status yields null.
            return scriptRunResult.GetMachineStatus() != MachineStatus.NeedsUpgrade &&
                   scriptRunResult.GetMachineStatus() != MachineStatus.NeedsForceUpgrade
                ? null
                : scriptRunResult.GetTentacleInformation().Version;
        }

        UpgradeStatus GetUpgradeStatus(IVersion version)
        {
            // This is the fallback kept when the store throws FileNotFoundException. The missing
            // file is swallowed rather than failing the health check.
            var tentacleVersion = "0.0.0";
            try
            {
                tentacleVersion = tentacleUpgradePackageStore.GetTentacleVersion();
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            
            // A null or empty store version, or a machine that reported no version, leaves nothing
            // to compare, so no upgrade is offered.
            if (String.IsNullOrEmpty(tentacleVersion) || version == null)
                return UpgradeStatus.NoUpgrades;
            // The fallback "0.0.0" is not empty, so a missing package file still reaches the
            // checker, which then compares the machine's version against 0.0.0.
            var currentVersion = VersionFactory.CreateSemanticVersion(tentacleVersion, false);
            return tentacleVersionChecker.GetUpgradeStatus(version, currentVersion);
        }

        /// <summary>
        /// Holds one script result together with the upgrade status computed for it, and is handed
        /// back to the base provider as that machine's updater.
        /// </summary>
        class TentacleMachineUpdater : IMachineEntityUpdater
        {
            readonly IScriptRunResult scriptResult;
            readonly UpgradeStatus upgradeStatus;
            readonly ExecutionTargetDetails executionTargetDetails;

            public TentacleMachineUpdater(IScriptRunResult scriptResult,
                UpgradeStatus upgradeStatus, ExecutionTargetDetails executionTargetDetails)
            {
                this.scriptResult = scriptResult;
                this.upgradeStatus = upgradeStatus;
                this.executionTargetDetails = executionTargetDetails;
            }

            public async Task UpdateWhenOnline(Machine machine, MachineStatus machineStatus,
                CancellationToken cancellationToken)
            {
                // Nothing in this method is asynchronous; the completed task only lets it keep its
                // async signature.
                await Task.CompletedTask;
                
                var operatingSystemDetails = scriptResult.GetOperatingSystemDetails();
                var hasLatestCalamari = scriptResult.HasLatestCalamariVersion();
                var tentacleInformation = scriptResult.GetTentacleInformation();
                var precheck = MapFromExecutionTargetDetailsToMachinePrecheck.Map(executionTargetDetails);

                // Operating system details are only overwritten when the script returned them. A
                // result without them leaves the machine's details untouched here.
                if (operatingSystemDetails is not null)
                    machine.UpdateOperatingSystemDetails(operatingSystemDetails);

                // The status comes from the script result, not from the machineStatus argument.
                // The upgrade status is the one fixed when this updater was built.
                machine.Online(scriptResult.GetMachineStatus(),
                    tentacleInformation.Version,
                    upgradeStatus,
                    hasLatestCalamari,
                    tentacleInformation.CertificateSignatureAlgorithm,
                    tentacleInformation.DotNetFrameworkDescription,
                    precheck
                );
            }
        }
    }
}
