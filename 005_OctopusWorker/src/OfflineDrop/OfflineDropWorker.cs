/*
 * Adapts OfflineDropBatch to the IWorker interface, so that each deployment operation adds steps
 * to the offline bundle instead of running anything. Those operations report exit code 0 as soon
 * as the step has been written. Success therefore means only that the step was recorded, not that
 * it ran on the target. Console and raw scripts throw, Upgrade and UpdateCalamari do nothing, and
 * the health check confirms the drop folder is writable.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Resources.WorkerTools;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Shared.Versioning;
using Octopus.Time;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.OfflineDrop
{
    public class OfflineDropWorker : IWorker
    {
        readonly ILogWithContext log = Log.Octopus();
        readonly OfflineDropBatch offlineDropBatch;
        readonly AppVersion appVersion;

        public OfflineDropWorker(OfflineDropBatch offlineDropBatch, AppVersion appVersion)
        {
            this.offlineDropBatch = offlineDropBatch;
            this.appVersion = appVersion;
        }

        public StagedPackage StagePackage(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, bool deltaCompressionEnabled,
            bool downloadOnDeploymentTarget, bool isRawScriping, PackageAcquisitionContext context)
        {
            using (log.OpenBlock("Upload package {0} {1}", packageIdentifier.PackageId, packageIdentifier.Version))
            {
                // The flag is only logged; the package is still staged through the normal batch
                // path.
                if (isRawScriping)
                {
                    log.Verbose("Raw scripting of package acqusition is not supported for offline-drop endpoints");
                }

                var stagedPackage = offlineDropBatch.StagePackage(packageIdentifier, deploymentPackageDownloader, context);
                // Reached only when staging succeeds; an exception leaves the block without
                // calling Finish.
                log.Finish();
                return stagedPackage;
            }
        }

        public ScriptResult DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            offlineDropBatch.AppendDeployPackageCommand(stagedPackage, targetManifest);
            return ImmediateSuccessfulResult();
        }

        public ScriptResult RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, bool isViaConsole)
        {
            // Throws before anything is written to the drop folder.
            if(isViaConsole)
            {
                throw new InvalidOperationException("Cannot run scripts via the console on offline-drop endpoints");
            }

            log.Info("Appending run-script step to batch file");
            offlineDropBatch.AppendRunScriptCommand(scriptBody, syntax, targetManifest);
            return ImmediateSuccessfulResult();
        }

        public ScriptResult RunScriptRaw(string scriptBody)
        {
            throw new InvalidOperationException("Cannot run raw scripts on offline-drop endpoints");
        }

        public ScriptResult RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest)
        {
            log.Info("Appending run-script-from-package step to batch file");
            offlineDropBatch.AppendRunScriptFromPackageCommand(stagedPackage, scriptFileName, scriptParameters, targetManifest);
            return ImmediateSuccessfulResult();
        }

        public ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            offlineDropBatch.Clean(retentionPolicySet, unit, quantity, targetManifest);
            return ImmediateSuccessfulResult();
        }

        public ScriptResult CheckConnectivity()
        {
            return CheckHealth();
        }

        /// <summary>
        /// Any I/O failure from the batch check propagates. On success, it reports the worker's own
        /// version and always marks Calamari as current, because each deployment directory gets its
        /// own copy extracted from the bundled store.
        /// </summary>
        public ScriptResult CheckHealth()
        {
            offlineDropBatch.CheckHealth();
            var result = ImmediateSuccessfulResult();
            result.OutputVariables["TentacleVersion"] = appVersion.ToString();
            result.OutputVariables[SpecialVariables.HasLatestCalamariVersion] = true.ToString();

            return result;
        }

        public ScriptResult Upgrade(TargetManifest targetManifest)
        {
            return ScriptResult.Nothing();
        }

        public ScriptResult UpdateCalamari()
        {
            return ScriptResult.Nothing();
        }

        /// <summary>
        /// Offline targets evaluate no preconditions, so the result is whatever the check returns
        /// for its failure case.
        /// </summary>
        public ScriptResult ExecutePrecondition(ITargetPreconditionCheck targetPreconditionCheck)
        {
            return targetPreconditionCheck.ResolvePreconditionFailure();
        }

        public ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            log.Info("Appending import-certificate step to batch file");
            offlineDropBatch.AppendImportCertificateCommand(targetManifest);
            return ImmediateSuccessfulResult();
        }

        /// <summary>
        /// Exit code 0 with an empty output filter, carrying no log lines and no output variables.
        /// </summary>
        static ScriptResult ImmediateSuccessfulResult()
        {
            return new ScriptResult(0, new ScriptOutputFilter());
        }

        public ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest)
        {
            // Only a warning is logged; the transfer still goes through Calamari, the same as when
            // useCalamari is true.
            if (!useCalamari)
            {
                log.Warn("Raw scripting is not available for offline drops so this step will be run through Calamari as usual.");
            }

            log.Info("Appending run-script step to batch file");
            offlineDropBatch.AppendTransferPackageCommand(targetManifest);
            return ImmediateSuccessfulResult();
        }
    }
}
