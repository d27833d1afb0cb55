/*
 * Drives a Tentacle upgrade as a sequence of remote calls. PerformUpgrade compares the version
 * reported by the Tentacle with the bundled package version and stops early when they already
 * match. Otherwise it builds parameters and runs these steps in order: begin the upgrade, poll for
 * the installer's exit code, poll until the new version answers, collect logs, then clean the
 * upgrade folder. Every step after the begin call polls every 4 seconds within a time limit, and
 * it treats RPC failures as "Tentacle is restarting" rather than as errors. Cancellation is
 * checked between steps and between polls.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.Tasks;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class TentacleUpgradeMediator : ITentacleUpgradeMediator
{
    private readonly ITentacleUpgradePackageStore upgradePackageStore;
    private readonly TentacleUpgradeExecutionHandlers upgradeExecutionHandlers;
    private readonly TentacleUpgradeParametersFactory upgradeParametersFactory;

    public TentacleUpgradeMediator(ITentacleUpgradePackageStore upgradePackageStore, TentacleUpgradeExecutionHandlers upgradeExecutionHandlers, TentacleUpgradeParametersFactory upgradeParametersFactory)
    {

        this.upgradePackageStore = upgradePackageStore;
        this.upgradeExecutionHandlers = upgradeExecutionHandlers;
        this.upgradeParametersFactory = upgradeParametersFactory;
    }

    /// <summary>
    /// The first version query is not wrapped in a retry helper, so a failure there propagates
    /// before any upgrade work begins.
    /// </summary>
    public async Task PerformUpgrade(TargetManifest targetManifest, ITaskLog taskLog, Machine machine, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var expectedTentacleVersion = upgradePackageStore.GetTentacleVersion();
        var currentVersion = await upgradeExecutionHandlers.GetCurrentVersionInfo(taskLog, cancellationToken);

        // Check if the current version is already the expected version to avoid unnecessary upgrade steps and cleanup
        if (IsExpectedVersion(currentVersion.Version, expectedTentacleVersion))
        {
            taskLog.Info("The detected Tentacle version is already reporting itself as running the new version " + expectedTentacleVersion);
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();

        var upgradeParams = upgradeParametersFactory.GetUpgradeParameters(expectedTentacleVersion, currentVersion);

        await BeginUpgradeProcess(upgradeParams, taskLog, cancellationToken);
    }

    /// <summary>
    /// Used only by the exit-code wait. The version, log and clean waits each allow 2 minutes.
    /// </summary>
    static readonly TimeSpan TimeToWaitForUpgradeToComplete = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Every step after the begin call keys off InstallId. A timeout from the version, log or clean
    /// wait propagates and skips the remaining steps, whereas problems in the begin step are only
    /// logged.
    /// </summary>
    async Task BeginUpgradeProcess(TentacleUpgradeParameters upgradeParams, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await BeginUpgradeAndWaitForExitCode(upgradeParams, taskLog, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        taskLog.Info("Waiting for Tentacle to shut down and restart with the new version " + upgradeParams.ExpectedVersion + "...");

        await WaitForNewVersionToStart(upgradeParams.ExpectedVersion, taskLog, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        taskLog.Info("Collecting logs");
        await WaitForLogs(upgradeParams.InstallId, taskLog, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();

        taskLog.Info("Finishing upgrade");
        await CleanUpgradeFolder(upgradeParams.InstallId, taskLog, cancellationToken);

        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Failures here end this method early but not the upgrade flow. BeginUpgradeProcess still goes
    /// on to wait for the new version, so a begin failure surfaces later as a version-wait timeout.
    /// A HalibutClientException from the begin call is logged as an error and skips the exit-code
    /// wait entirely.
    /// </summary>
    async Task BeginUpgradeAndWaitForExitCode(TentacleUpgradeParameters upgradeParams, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        try
        {
            taskLog.Info("Beginning upgrade");
            await upgradeExecutionHandlers.TentacleUpgradeBeginV2(upgradeParams, taskLog, cancellationToken);
        }
        catch (ActionHandlerFailedException ex)
        {
            taskLog.Warn(ex.PrettyPrint());
            return;
        }
        catch (HalibutClientException ex)
        {
            taskLog.Error(ex.PrettyPrint(false));
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            taskLog.Info("Waiting for the upgrade to complete");
            await WaitForExitCode(upgradeParams.InstallId, taskLog, cancellationToken);
        }
        catch (ActionHandlerFailedException ex)
        {
            taskLog.Warn(ex.PrettyPrint());
            return;

        }
        catch (TimeoutException ex)
        {
            // An exit-code timeout is only warned about, because the Tentacle may still come back
            // on the new version.
            taskLog.Warn(ex.PrettyPrint());
        }
    }

    /// <summary>
    /// Any non-null exit code ends the wait: zero and non-zero codes both count, and the value
    /// itself is not inspected. Because the loop checks elapsed time before each attempt, an
    /// attempt started just under 15 minutes still runs. At 4-second pauses that allows roughly 225
    /// polls.
    /// </summary>
    async Task WaitForExitCode(string installId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeToWaitForUpgradeToComplete)
        {
            // The helper turns every failure into null, so a Tentacle that is down mid-install
            // simply causes another poll.
            var exitCode = await TryExecuteTentacleCommandWithResult<int?>(async ct => await upgradeExecutionHandlers.TentacleUpgradeCheckExitCode(installId, taskLog, ct), taskLog, cancellationToken);
            if (exitCode != null)
            {
                return;
            }

            // The helper also swallows cancellation raised inside the command, so this check after
            // the pause is what actually turns a cancelled token into an exception.
            cancellationToken.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
            cancellationToken.ThrowIfCancellationRequested();
        }

        throw new TimeoutException("Could not determine the exit code of the Tentacle installation.");
    }

    async Task WaitForNewVersionToStart(string expectedTentacleVersion, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromMinutes(2))
        {
            var currentTentacleVersion = await TryExecuteTentacleCommandWithResult<TentacleVersionInfo?>(async ct => await upgradeExecutionHandlers.GetCurrentVersionInfo(taskLog, ct), taskLog, cancellationToken);
            // The empty property pattern matches only a non-null result. A reachable Tentacle
            // still reporting its old version keeps the loop polling.
            if (currentTentacleVersion is {} current && IsExpectedVersion(current.Version, expectedTentacleVersion))
            {
                return;
            }

            cancellationToken.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
            cancellationToken.ThrowIfCancellationRequested();
        }

        throw new TimeoutException("Tentacle never returned version " + expectedTentacleVersion);
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can loop. HalibutClientException is logged as
    /// "stopped" at Info level with its message at Verbose, and any other exception is logged as a
    /// warning.
    /// </summary>
    async Task<bool> TryExecuteTentacleCommand(Func<CancellationToken, Task> tentacleCommand, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        try
        {
            await tentacleCommand(cancellationToken);
            return true;
        }
        catch (HalibutClientException ex)
        {
            taskLog.Info("Tentacle has stopped. Waiting for it to start...");
            taskLog.Verbose(ex.Message);
            return false;
        }
        catch (Exception ex)
        {
            taskLog.Warn(ex.PrettyPrint());
            return false;
        }
    }

    /// <summary>
    /// Failure returns default(T), so callers pick a nullable T to tell failure from a real value.
    /// For example, with T = int?, an exit code of 0 comes back as 0 while a failure comes back as
    /// null.
    /// </summary>
    async Task<T?> TryExecuteTentacleCommandWithResult<T>(Func<CancellationToken, Task<T>> tentacleCommand, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        try
        {
            return await tentacleCommand(cancellationToken);
        }
        catch (HalibutClientException ex)
        {
            taskLog.Info("Tentacle has stopped. Waiting for it to start...");
            taskLog.Verbose(ex.Message);
            return default;
        }
        catch (Exception ex)
        {
            taskLog.Warn(ex.PrettyPrint());
            return default;
        }
    }

    /// <summary>
    /// A plain ordinal string comparison with no version parsing, so "8.1" and "8.1.0" do not
    /// match. A null reported version never matches.
    /// </summary>
    bool IsExpectedVersion(string? currentVersion, string expectedTentacleVersion)
    {
        if (currentVersion == null)
        {
            return false;
        }

        return currentVersion == expectedTentacleVersion;
    }

    /// <summary>
    /// The first successful collect call ends the wait. A failed call is retried every 4 seconds
    /// for up to 2 minutes.
    /// </summary>
    async Task WaitForLogs(string installId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromMinutes(2))
        {
            var gotLogs = await TryExecuteTentacleCommand(async ct => await upgradeExecutionHandlers.TentacleUpgradeCollectLogs(installId, taskLog, ct), taskLog, cancellationToken);
            if (gotLogs)
            {
                return;
            }

            cancellationToken.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
            cancellationToken.ThrowIfCancellationRequested();
        }

        throw new TimeoutException("Tentacle never returned upgrade logs");
    }

    /// <summary>
    /// Same retry pattern as WaitForLogs. Its timeout is the last step, so it surfaces after the
    /// new version is already confirmed running.
    /// </summary>
    async Task CleanUpgradeFolder(string installId, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromMinutes(2))
        {
            var result = await TryExecuteTentacleCommand(async ct => await upgradeExecutionHandlers.TentacleUpgradeClean(installId, taskLog, ct), taskLog, cancellationToken);
            if (result)
            {
                return;
            }

            cancellationToken.SleepUnlessCancelled(TimeSpan.FromSeconds(4));
            cancellationToken.ThrowIfCancellationRequested();
        }

        throw new TimeoutException("Tentacle never cleaned logs");
    }
}
