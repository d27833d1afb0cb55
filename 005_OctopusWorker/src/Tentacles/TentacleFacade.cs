/*
 * Runs commands on the agent through the script service, observing each one until it completes and
 * saving any artifacts it reports into the local artifact store. If a result flags a required
 * upgrade, the bundled Calamari package is pushed with an extract command, retried on failure, and
 * then the original command is run again. File uploads go straight to the file-transfer service
 * under a relative Files folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public class TentacleFacade : ITentacleFacade
    {
        /// <summary>
        /// Because attempts is incremented before the attempts &lt;= 3 check, a failing upgrade is
        /// tried four times in all before its last result is returned.
        /// </summary>
        const int MaxUpgradeRetries = 3;
        readonly ILog log = Log.Octopus();
        readonly IScriptService scripts;
        readonly IFileTransferService fileTransfer;
        readonly ICommandFactory commandFactory;
        readonly ICalamariBundle bundle;
        readonly IScriptObserver observer;
        readonly IArtifactStore artifactStore;

        public TentacleFacade(
            IScriptService scripts,
            IFileTransferService fileTransfer,
            ICommandFactory commandFactory,
            ICalamariBundle bundle,
            IScriptObserver observer,
            IArtifactStore artifactStore)
        {
            this.scripts = scripts;
            this.fileTransfer = fileTransfer;
            this.commandFactory = commandFactory;
            this.bundle = bundle;
            this.observer = observer;
            this.artifactStore = artifactStore;
        }

        public ScriptResult ExecuteCommand(StartScriptCommand command)
        {
            var ticket = scripts.StartScript(command);

            // The observer hands this run's artifacts to CollectArtifacts; the extract command in
            // AttemptTentacleUpgrade is observed without that callback.
            var result = observer.ObserveUntilComplete(ticket, CollectArtifacts);

            return result.TentacleUpgradeRequired
                ? TentacleUpgradeRequiredFirst(command)
                : result;
        }

        ScriptResult TentacleUpgradeRequiredFirst(StartScriptCommand originalCommand)
        {
            log.InfoFormat("This server does not have version {0} of the Calamari package. It will be pushed automatically.", bundle.GetBundleVersion());
            var tentacleUpgradeResult = AttemptTentacleUpgradeWithRetry();
            if (tentacleUpgradeResult.WasUnsuccessful())
            {
                log.Error("Tentacle upgrade failed");
                // On failure, the upgrade's result is returned in place of a result for the
                // original command, which is not rerun.
                return tentacleUpgradeResult;
            }

            // The rerun goes back through ExecuteCommand, so its result is checked for a required
            // upgrade again.
            return ExecuteCommand(originalCommand);
        }

        public UploadResult UploadFile(string fileName, Halibut.DataStream package)
        {
            log.Verbose("Requesting upload...");

            // The given name is used unchanged inside the relative Files folder.
            var remotePath = Path.Combine(@".\Files", fileName);

            log.InfoFormat("Beginning streaming transfer of {0}", fileName);
            var response = fileTransfer.UploadFile(remotePath, package);
            log.Info("Stream transfer complete");
            return response;
        }

        ScriptResult AttemptTentacleUpgradeWithRetry()
        {
            int attempts = 0;
            ScriptResult result;
            do
            {
                attempts++;
                result = AttemptTentacleUpgrade();
            } while (result.WasUnsuccessful() && attempts <= MaxUpgradeRetries);

            return result;
        }

        ScriptResult AttemptTentacleUpgrade()
        {
            // The Zip bundle stream is disposed only after the extract command has been observed
            // to completion.
            using (var package = bundle.GetBundlePackageFile(CompressionType.Zip))
            {
                var cmd = commandFactory.ExtractCalamariPackage(package);
                var ticket = scripts.StartScript(cmd);
                return observer.ObserveUntilComplete(ticket);
            }
        }

        void CollectArtifacts(IEnumerable<CollectedArtifact> artifacts)
        {
            foreach (var a in artifacts)
            {
                log.VerboseFormat("Collecting artifact {0}", a.Name);
                var package = fileTransfer.DownloadFile(a.Path);

                // A missing file is logged as a warning and skipped; the remaining artifacts are
                // still collected.
                if(package == null)
                {
                    log.WarnFormat("Artifact {0} not found at path '{1}'. This can happen if the file is deleted before the task completes.", a.Name, a.Path);
                    continue;
                }

                artifactStore.Save(a.Name, package);
            }
        }
    }
}
