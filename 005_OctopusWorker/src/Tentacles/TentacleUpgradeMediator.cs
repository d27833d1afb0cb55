/*
 * Upgrades a remote Tentacle agent in place by sending it a series of remote commands and polling
 * it while it restarts. PerformUpgrade first asks the agent for its version and returns at once if
 * that matches the bundled Tentacle package's version. Otherwise it sends the package to begin the
 * upgrade, then polls in turn for the installer's exit code, for the new version, for the install
 * logs and for cleanup of the upgrade folder, and ends with a health check. One installId ties
 * these steps together, and cancellation is checked between steps and after each 4-second sleep.
 * TryExecuteTentacleCommand turns any exception raised while polling into an empty result, so each
 * loop retries until its time limit and then throws TimeoutException.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Halibut;
using Octopus.Core.Model.Variables;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Log = Octopus.Shared.Diagnostics.Log;

namespace Octopus.Worker.Tentacles
{
    public class TentacleUpgradeMediator : ITentacleUpgradeMediator
    {
        private readonly ILog log = Log.Octopus();
        private readonly IRemoteEndpointFacade tentacle;
        private readonly IBundledPackageStore bundledPackageStore;
        private readonly ITentacleCommandFactory commandFactory;
        private readonly ITaskContext taskContext;

        /// <summary>
        /// WaitForExitCode treats this exit code as "result not available yet" and keeps polling;
        /// any other exit code ends the wait.
        /// </summary>
        private const int FileNotFoundExitCode = 1337;
        /// <summary>
        /// An empty list, passed for the upgrade, log, clean and final health-check commands so
        /// they run without target preconditions.
        /// </summary>
        private readonly List<ITargetPreconditionCheck> noPreconditions = new List<ITargetPreconditionCheck>();
        /// <summary>
        /// Applies only to WaitForExitCode; the version, log and clean loops each use a fixed
        /// 2-minute limit.
        /// </summary>
        static readonly TimeSpan TimeToWaitForUpgradeToComplete = TimeSpan.FromMinutes(15);

        public TentacleUpgradeMediator(IRemoteEndpointFacade tentacle, IBundledPackageStore bundledPackageStore, ITentacleCommandFactory commandFactory, ITaskContext taskContext)
        {
            this.tentacle = tentacle;
            this.bundledPackageStore = bundledPackageStore;
            this.commandFactory = commandFactory;
            this.taskContext = taskContext;
        }

        public ScriptResult PerformUpgrade(TargetManifest targetManifest, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // The upgrade mechanism works like this
            // We start upgrading, and get back an installId
            // We wait for an exit code, and replay logs as we get them

            taskContext.EnsureNotCanceled();

            var installId = GenerateInstallId();

            var expectedTentacleVersion = bundledPackageStore.GetVersion("Tentacle");

            // Check if it's already up to date
            var result = tentacle.ExecuteCommand(commandFactory.VersionCheck(preconditions), preconditions).EnsureSuccessful();
            if (IsExpectedVersion(result, expectedTentacleVersion))
                return result;

            taskContext.EnsureNotCanceled();

            // Failures to begin the upgrade or to read its exit code are logged here and not
            // rethrown, so the sequence always goes on to the version wait, which then decides
            // whether the upgrade succeeded.
            BeginUpgradeAndWaitForExitCode(installId, targetManifest);

            taskContext.EnsureNotCanceled();

            log.Info($"Waiting for Tentacle to shut down and restart with the new version {expectedTentacleVersion}...");
            // Throws TimeoutException if the new version is not reported within 2 minutes, which
            // stops PerformUpgrade before logs are collected or the folder is cleaned.
            WaitForNewVersionToStart(expectedTentacleVersion, preconditions);

            taskContext.EnsureNotCanceled();

            // Collect logs
            log.Info("Collecting logs");
            WaitForLogs(installId);

            taskContext.EnsureNotCanceled();

            log.Info("Finishing upgrade");
            CleanUpgradeFolder(installId);

            taskContext.EnsureNotCanceled();

            // The final health check uses no script body and no variables, and its result is
            // returned without EnsureSuccessful, so the caller must inspect it.
            return tentacle.ExecuteCommand(commandFactory.HealthCheck(null, null), noPreconditions);
        }

        /// <summary>
        /// The format is a 14-digit UTC timestamp with one-second resolution, a hyphen and 5 random
        /// characters; the random suffix keeps two upgrades started in the same second apart.
        /// </summary>
        private static string GenerateInstallId()
        {
            // This just needs to be unique and valid as part of a file name.
            return DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + RandomStringGenerator.Generate(5);
        }

        /// <summary>
        /// Starts upgrade process and wait for exit code. Upgrade will terminate Tentacle as files
        /// are copied and so during this period we expect errors (when polling). Errors are swallowed
        /// and we simply keep trying to check for an exit code. Eventually a timeout can occur.
        /// </summary>
        void BeginUpgradeAndWaitForExitCode(string installId, TargetManifest targetManifest)
        {
            try
            {
                log.Info("Beginning upgrade");
                UpgradeBegin(installId, targetManifest);
            }
            catch (HalibutClientException e)
            {
                // This might fail with some communication issue as Tentacle is starting to shutdown and restart
                log.Error(e.PrettyPrint(printStackTrace: false));
                // Returning here skips WaitForExitCode entirely, so PerformUpgrade moves straight
                // on to polling for the new version.
                return;
            }

            taskContext.EnsureNotCanceled();
            
            // An ActivityFailedException or TimeoutException from the exit-code wait is logged as
            // a warning with its stack trace; any other exception still propagates.
            try
            {
                log.Info("Waiting for the upgrade to complete");
                WaitForExitCode(installId);
            }
            catch (ActivityFailedException e)
            {
                log.Warn(e.PrettyPrint(printStackTrace: true));
            }
            catch (TimeoutException e)
            {
                log.Warn(e.PrettyPrint(printStackTrace: true));
            }
        }

        void UpgradeBegin(string installId, TargetManifest targetManifest)
        {
            // The using block disposes the package stream once the begin command returns, and also
            // if EnsureSuccessful throws.
            using (var package = bundledPackageStore.OpenPackageStream("Tentacle", CompressionType.Zip))
            {
                tentacle.ExecuteCommand(commandFactory.TentacleUpgradeBegin(installId, package, targetManifest), noPreconditions).EnsureSuccessful();
            }
        }

        void WaitForExitCode(string installId)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeToWaitForUpgradeToComplete)
            {
                var checkExitCodeCommand = commandFactory.TentacleUpgradeCheckExitCode(installId);
                var result = TryExecuteTentacleCommand(() => tentacle.ExecuteCommand(checkExitCodeCommand, noPreconditions));

                // A result with exit code 1337 is treated like no result at all: the loop sleeps 4
                // seconds and retries. Any other exit code is passed to EnsureSuccessful, which
                // can throw before the method returns.
                if (result.Some() && result.Value.ExitCode != FileNotFoundExitCode)
                {
                    result.Value.EnsureSuccessful();
                    return;
                }

                // At 4 seconds per sleep, the 15-minute limit allows at most about 225 attempts,
                // and fewer when the commands themselves take time.
                taskContext.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
                taskContext.EnsureNotCanceled();
            }

            throw new TimeoutException("Could not determine the exit code of the Tentacle installation.");
        }

        void WaitForNewVersionToStart(string expectedTentacleVersion, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromMinutes(2))
            {
                // Unlike the other polling commands, the version check carries the caller's
                // preconditions, both in the command and in ExecuteCommand.
                var result = TryExecuteTentacleCommand(() => tentacle.ExecuteCommand(commandFactory.VersionCheck(preconditions), preconditions));

                if (result.Some() && IsExpectedVersion(result.Value, expectedTentacleVersion))
                    return;

                taskContext.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
                taskContext.EnsureNotCanceled();
            }

            throw new TimeoutException($"Tentacle never returned version {expectedTentacleVersion}");
        }

        /// <summary>
        /// A HalibutClientException is logged at Info level as the agent being stopped, and any
        /// other exception as a warning. Both return None, which makes every caller sleep and retry
        /// instead of failing.
        /// </summary>
        Maybe<ScriptResult> TryExecuteTentacleCommand(Func<ScriptResult> tentacleCommand)
        {
            try
            {
                return tentacleCommand().AsSome();
            }
            catch (HalibutClientException e)
            {
                log.Info("Tentacle has stopped. Waiting for it to start...");
                log.Verbose(e.Message);
                return Maybe<ScriptResult>.None;
            }
            catch (Exception e)
            {
                log.Warn(e.PrettyPrint(printStackTrace: true));
                return Maybe<ScriptResult>.None;
            }
        }

        /// <summary>
        /// Compares with exact, case-sensitive string equality, so "3.0" and "3.0.0" count as
        /// different versions. A null result, or one without a TentacleVersion output variable,
        /// counts as not the expected version.
        /// </summary>
        bool IsExpectedVersion(ScriptResult result, string expectedTentacleVersion)
        {
            if (result == null)
                return false;

            string actualTentacleVersion;
            if (result.OutputVariables.TryGetValue("TentacleVersion", out actualTentacleVersion))
                return actualTentacleVersion == expectedTentacleVersion;

            log.Info("Unable to determine Tentacle version");
            return false;
        }

        void WaitForLogs(string installId)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromMinutes(2))
            {
                var result = TryExecuteTentacleCommand(() => tentacle.ExecuteCommand(commandFactory.TentacleUpgradeCollectLogs(installId), noPreconditions));

                // Any returned result ends the wait, whatever its exit code; EnsureSuccessful then
                // throws on a failed result, and that exception is not caught here.
                if (result.Some())
                {
                    result.Value.EnsureSuccessful();
                    return;
                }

                taskContext.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
                taskContext.EnsureNotCanceled();
            }

            throw new TimeoutException("Tentacle never returned upgrade logs");
        }

        /// <summary>
        /// Follows the same retry pattern as WaitForLogs; it runs only after logs were collected,
        /// so the folder is not removed before its logs are read.
        /// </summary>
        void CleanUpgradeFolder(string installId)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < TimeSpan.FromMinutes(2))
            {
                var result = TryExecuteTentacleCommand(() => tentacle.ExecuteCommand(commandFactory.TentacleUpgradeClean(installId), noPreconditions));

                if (result.Some())
                {
                    result.Value.EnsureSuccessful();
                    return;
                }

                taskContext.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
                taskContext.EnsureNotCanceled();
            }

            throw new TimeoutException("Tentacle never cleaned logs");
        }
    }
}
