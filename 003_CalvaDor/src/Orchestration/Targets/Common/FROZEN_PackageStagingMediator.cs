/*
 * Stages a package onto a deployment target in one of two ways: either the agent downloads it
 * directly from the feed, or the server downloads it and pushes it. On the push path, three
 * strategies are tried in a fixed order: an exact match already in the target's cache, then a
 * delta upload, then a full upload. A null result from an earlier strategy hands over to the next
 * one. The delta strategy needs a base version that is both on the target and in the server's
 * local cache. Every path returns a StagedPackage holding the package's path on the remote
 * machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using Octopus.Core.Packages.PackageConversion.Streams;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using StoredPackage = Octopus.Core.Packages.StoredPackage;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;

namespace CalvaDor.Orchestration.Targets.Common;

public class FROZEN_PackageStagingMediator : FROZEN_IPackageStagingMediator
{
    private readonly IPackageDeltaFactory packageDeltaFactory;
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IOctopusFileSystem fileSystem;
    /// <summary>
    /// Fraction of the new package's size at or above which a delta counts as not worth uploading.
    /// It is used by DeltaFileSizeOverThreshold and shown as a percentage in the log.
    /// </summary>
    private const double DeltaFileSizeThreshold = 0.8;

    public FROZEN_PackageStagingMediator(IPackageDeltaFactory packageDeltaFactory, ITaskLogFactory taskLogFactory, IOctopusFileSystem fileSystem)
    {
        this.packageDeltaFactory = packageDeltaFactory;
        this.taskLogFactory = taskLogFactory;
        this.fileSystem = fileSystem;
    }

    /// <summary>
    /// Agent-side path: the server uploads nothing, and the returned package carries only the path
    /// where the agent stored its download.
    /// </summary>
    public async Task<StagedPackage> DownloadPackageOnAgent(
        PackageIdentity packageIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var packageFeed = deploymentPackageDownloader.GetPackageFeedFor(packageIdentity);

        // Only feeds that contribute variables have those variables handed to the execution
        // handlers, before the download, and each declaration keeps the sensitivity of its value.
        if (packageFeed is IPackageFeedWithContributedVariables)
        {
            var variables = (await deploymentPackageDownloader.AdditionalVariables(packageIdentity, taskLog, cancellationToken))
                .Select(v => new VariableDeclaration(v.Key, v.Value, v.Value.IsSensitive));
            execs.WithVariables(variables);
        }

        var logBlock = taskLogFactory.CreateBlock(taskLog, "Download package {0} directly from {1}", packageIdentity, packageFeed.GetDescription());

        // A feed the agent cannot reach fails acquisition here; this method does not fall back to
        // a server push.
        if (!packageFeed.SupportsDownloadOnAgent)
            throw new NotSupportedException($"The {packageFeed.GetDescription()} does not support downloading packages directly on the agent.");

        // The feed configuration and the downloader's cache policy are passed on, so the
        // agent-side download uses the same feed settings and cache behaviour.
        var downloadResult = await execs.DownloadPackage(packageIdentity.Id, packageIdentity.Version, packageFeed.GetConfiguration(),
            logBlock, cancellationToken, deploymentPackageDownloader.PackageCachePolicy);

        var stagedPackage = new StagedPackage(
            packageIdentity.Id,
            packageIdentity.Version,
            downloadResult.FullPathOnRemoteMachine,
            null,
            null);

        logBlock.Verbose($"Successfully staged {packageIdentity.Id} version {packageIdentity.Version} ({downloadResult.Size.ToFileSizeString()}) with SHA1 {downloadResult.Hash} directly from {packageFeed.GetDescription()} to '{downloadResult.FullPathOnRemoteMachine}'.");
        logBlock.Info($"Staged {packageIdentity.Id} version {packageIdentity.Version} ({downloadResult.Size.ToFileSizeString()}) from {packageFeed.GetDescription()}.");
        taskLogFactory.Finish(logBlock);
        return stagedPackage;
    }

    /// <summary>
    /// Server-side path: the dependency is downloaded to the server and logged in the step log,
    /// then pushed inside a block in the target's log, which is finished after the push returns.
    /// </summary>
    public async Task<StagedPackage> DownloadPackageAndPushToAgent(
        DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog stepTaskLog,
        ITaskLog deploymentTargetTaskLog,
        CancellationToken cancellationToken)
    {
        var logBlock = taskLogFactory.CreateBlock(deploymentTargetTaskLog, "Upload package {0}", dependencyIdentity);
        var packageToPush = await deploymentPackageDownloader.DownloadDependency(stepTaskLog, dependencyIdentity, cancellationToken);
        var toReturn = await PushPackage(dependencyIdentity, packageToPush, deploymentPackageDownloader, deltaCompressionOptions, packageCacheOptions, execs,
            logBlock,
            cancellationToken);
        taskLogFactory.Finish(logBlock);
        return toReturn;
    }

    /// <summary>
    /// Returns the first strategy that yields a package: cache hit, delta, then full upload. The
    /// cache lookup runs only when caching is requested, and the delta only when it is enabled.
    /// </summary>
    private async Task<StagedPackage> PushPackage(
        DependencyIdentity identity,
        StoredPackage? packageToPush,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // A cache hit skips all upload work, which is why this lookup runs before any delta is
        // built.
        if (packageCacheOptions == PackageCacheOptions.AttemptToRetrievePackageFromCache)
        {
            var uploaded = await TryFindPackageInCache(packageToPush!,
                execs,
                taskLog,
                cancellationToken).ConfigureAwait(false);

            if (uploaded != null)
            {
                return uploaded;
            }
        }
        else
        {
            taskLog.Info("Skipping the package cache because it has been disabled, or this deployment target does not support caching");
        }


        // Delta compression applies only to PackageIdentity dependencies; any other
        // DependencyIdentity goes straight to the full upload.
        if (deltaCompressionOptions == DeltaCompressionOptions.Enabled &&
            identity is PackageIdentity packageIdentity)
        {
            var staged = await PushPackageWithDeltaCompression(
                packageToPush!,
                packageIdentity,
                deploymentPackageDownloader,
                execs,
                taskLog,
                cancellationToken).ConfigureAwait(false);

            if (staged != null)
            {
                return staged;
            }
        }
        else
        {
            taskLog.Info("Skipping delta compression because it has been disabled, the dependency source does not support it, or this deployment target does not support delta compression");
        }

        // Otherwise, don't bother trying, just push the whole thing
        return await PushEntirePackage(
            packageToPush!,
            execs,
            taskLog,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the target for a package with the same id, version and hash. Returns the first match's
    /// remote path, or null when the target reports none.
    /// </summary>
    async Task<StagedPackage?> TryFindPackageInCache(StoredPackage packageToPush,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var existingPackage = await execs.FindPackage(packageToPush.PackageId,
            packageToPush.Version,
            packageToPush.Hash,
            PackageSearchOptions.ExactMatch,
            taskLog,
            cancellationToken);

        if (existingPackage.CalamariFoundPackage)
        {
            // Only the first reported match is used.
            var existingFile = existingPackage.FoundPackages[0];
            taskLog.Info($"Package {packageToPush.PackageId} version {packageToPush.Version} found in cache. " +
                         $"No need to upload this {packageToPush.Size.ToFileSizeString()} package. Using {existingFile.RemotePath}");

            return new StagedPackage(
                existingFile.PackageId,
                existingFile.Version,
                existingFile.RemotePath,
                null,
                null);
        }

        return null;
    }

    /// <summary>
    /// FindSimilarPackages lists the other versions the target already holds, which are the
    /// candidate bases for a delta. The method returns null only when that list is empty, so the
    /// caller moves on to a full upload.
    /// </summary>
    async Task<StagedPackage?> PushPackageWithDeltaCompression(
        StoredPackage packageToPush,
        PackageIdentity packageIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var existingPackage = await execs.FindPackage(packageToPush.PackageId,
            packageToPush.Version,
            packageToPush.Hash,
            PackageSearchOptions.FindSimilarPackages,
            taskLog,
            cancellationToken);

        if (existingPackage.FoundPackages.Any())
        {
            // Once candidates exist, this call returns a staged package on every path, because
            // TryPushPackageAsDelta falls back to a full upload itself.
            return await TryPushPackageAsDelta(deploymentPackageDownloader.GetPackageFeedWithLocalCacheFor(packageIdentity),
                packageToPush, existingPackage.FoundPackages,
                execs,
                taskLog,
                cancellationToken);
        }

        taskLog.Info("No earlier versions of " + packageToPush.PackageId + " were found on the target so we can't perform a delta upload.");

        return null;
    }

    /// <summary>
    /// Streams the server's local copy to the target under the cache file name built from id,
    /// version and extension. The file is opened read-only with read sharing and is disposed when
    /// the method exits.
    /// </summary>
    private async Task<StagedPackage> PushEntirePackage(
        StoredPackage packageToPush,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        taskLog.Info($"Uploading package {packageToPush.PackageId} ({packageToPush.Size.ToFileSizeString()})...");

        var fileName = PackageName.ToCachedFileName(packageToPush.PackageId, packageToPush.Version, packageToPush.FileExtension);

        await using var packageStream = fileSystem.OpenFile(packageToPush.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Each progress report from the wrapped stream becomes a task-log progress update labelled
        // with the destination file name.
        var dataStream = packageStream.ToDataStreamWithProgressReporting(p => taskLog.UpdateProgress(p, $"Uploading: {fileName}"));

        var result = await execs.Upload(fileName,
            dataStream,
            taskLog,
            cancellationToken);

        return new StagedPackage(
            packageToPush.PackageId,
            packageToPush.Version,
            result.FullPath,
            null,
            null);
    }

    /// <summary>
    /// A delta is built from the local copy and applied to the remote copy, so the base must exist
    /// on both sides. Candidates are tried in the order the target reported them, and every failure
    /// path ends in a full upload.
    /// </summary>
    private async Task<StagedPackage?> TryPushPackageAsDelta(IPackageFeedWithLocalCache packageFeed,
        StoredPackage packageToPush,
        IEnumerable<FoundPackage> existingRemotePackages,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        StoredPackage? localPackageForDelta = null;
        FoundPackage? remotePackageForDelta = null;
        foreach (var existingRemotePackage in existingRemotePackages)
        {
            // The lookup uses the remote candidate's hash, so the local base has the same hash as
            // the copy the target holds.
            localPackageForDelta = await packageFeed.GetLocallyCachedPackageOrDefault(
                existingRemotePackage.PackageId,
                existingRemotePackage.Version,
                existingRemotePackage.Hash,
                cancellationToken);

            if (localPackageForDelta != null)
            {
                remotePackageForDelta = existingRemotePackage;
                taskLog.Info($"Found matching version {localPackageForDelta.Version}: {localPackageForDelta.FullPath}");

                // The first candidate found in the local cache wins; the remaining candidates are
                // not looked up.
                break;
            }
        }

        if (localPackageForDelta == null)
        {
            taskLog.Verbose("Found no locally cached versions of " + packageToPush.PackageId + " so we can't perform a delta upload, entire package will be uploaded.");
            // If we will push a full package anyway, there is not much benefit uploading it afterwards
            return await PushEntirePackage(packageToPush,
                execs,
                taskLog,
                cancellationToken);
        }

        var result = await UploadAndApplyDelta(packageToPush,
            localPackageForDelta,
            remotePackageForDelta!.RemotePath,
            execs,
            taskLog,
            cancellationToken);

        // Failed delta is not cause to fail package acquisition, entire package will be uploaded
        if (result == null)
        {
            return await PushEntirePackage(packageToPush,
                execs,
                taskLog,
                cancellationToken);
        }

        // The delta is accepted only if the rebuilt package's hash, compared case-insensitively,
        // equals the hash of the package being pushed. A mismatch means the rebuilt file differs,
        // so the whole package is uploaded instead.
        if (result.Hash.Equals(packageToPush.Hash, StringComparison.OrdinalIgnoreCase))
        {
            var staged = new StagedPackage(
                packageToPush.PackageId,
                packageToPush.Version,
                result.FullPathOnRemoteMachine,
                null,
                null);
            taskLog.Info($"Delta for package {staged.PackageId} v{staged.Version} successfully uploaded and applied.");
            return staged;
        }

        // Delta failed. For some reason this isn't an exit code. Just upload the whole thing
        taskLog.Verbose("Applying delta created from " + localPackageForDelta.FullPath + " failed, entire package will be uploaded.");
        taskLog.Verbose("Expected hash: " + packageToPush.Hash + " Actual hash: " + result.Hash);
        return await PushEntirePackage(packageToPush,
            execs,
            taskLog,
            cancellationToken);
    }

    /// <summary>
    /// Builds the delta file name from the escaped package id, the base version and hash, "_to_",
    /// and the target version and hash. Example: id App.Web, base 1.0.0 with a hash starting
    /// abcdef12, and target 1.1.0 with a hash starting 9f00aa11 give
    /// App.Web.1.0.0_ABCDEF12_to_1.1.0_9F00AA11.octodelta, provided escaping leaves those parts
    /// unchanged.
    /// </summary>
    string VersionAndHash(StoredPackage targetPackage, StoredPackage availablePackage)
    {
        string VersionAndHashFragment(StoredPackage pkg)
            => FileNameEscaper.Escape(pkg.Version.ToString()) + "_" + pkg.Hash[..8].ToUpperInvariant();

        return $"{FileNameEscaper.Escape(targetPackage.PackageId)}.{VersionAndHashFragment(availablePackage)}_to_{VersionAndHashFragment(targetPackage)}.octodelta";
    }

    /// <summary>
    /// Returns null for each reason to abandon the delta: no signature, no delta, a delta that is
    /// too large, or a failed or error-reporting apply. The caller then uploads the full package.
    /// Otherwise it returns the apply result, whose hash the caller still checks.
    /// </summary>
    private async Task<PackageDeltaActionResult?> UploadAndApplyDelta(
        StoredPackage packageToPush,
        StoredPackage nearestLocalPackage,
        string fullPathOnRemoteMachine,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        taskLog.InfoFormat("Building delta for {0}", packageToPush);
        taskLog.Info($"Using package {nearestLocalPackage.FullPath} with hash {nearestLocalPackage.Hash} for creating delta.");

        // The signature is built from the base package, and the delta is then built from the new
        // package against that signature, so the signature must exist before BuildDelta runs.
        var signaturePath = packageDeltaFactory.BuildSignature(nearestLocalPackage.FullPath, taskLog);
        if (signaturePath == null)
        {
            return null;
        }

        var deltaFileName = VersionAndHash(packageToPush, nearestLocalPackage);

        var delta = packageDeltaFactory.BuildDelta(packageToPush.FullPath, signaturePath, deltaFileName, taskLog);

        if (delta == null) return null;

        // The delta is disposed when this block exits, whichever return is taken, after ApplyDelta
        // has finished with it.
        using (delta)
        {
            // Example: a 50 MB package with a 10 MB delta gives 1 - 0.2 = 0.8, logged as an 80%
            // size reduction.
            var percentageSaving = CalculateDeltaSaving(packageToPush.Size, delta.Length) * 100;
            taskLog.Info($"Original package was {packageToPush.Size.ToFileSizeString()}, delta file is {delta.Length.ToFileSizeString()} ({percentageSaving}% size reduction).");

            // Example: for a 100 MB package the cut-off is 80 MB, so an 80 MB or 85 MB delta is
            // dropped in favour of a full upload, while a 79 MB delta goes ahead.
            if (DeltaFileSizeOverThreshold(delta.Length, packageToPush.Size))
            {
                taskLog.Info($"Generated delta file size was within {DeltaFileSizeThreshold * 100d}% of the full package, going to upload the entire package.");
                return null;
            }

            taskLog.InfoFormat("Uploading and applying delta {0}", deltaFileName);

            //when we upload the delta, we expect the fileName to be it's name but
            //we also want the extension of the new package (not the intermediate delta step)
            var fileName = PackageName.ToCachedFileName(packageToPush.PackageId, packageToPush.Version, packageToPush.FileExtension);
            // The target receives the local base package, the delta, the remote path of its own
            // copy of the base, the delta's name, and the cache file name to give the rebuilt
            // package.
            var result = await execs.ApplyDelta(nearestLocalPackage,
                delta,
                fullPathOnRemoteMachine,
                deltaFileName,
                fileName,
                taskLog,
                cancellationToken);

            // Two separate failure signals are checked: an unsuccessful result, and an error
            // message reported even when the result counts as successful.
            if (!result.WasSuccessful)
            {
                taskLog.Verbose("Applying delta failed with exit code " + result.ExitCode + " so we can't perform a delta upload, entire package will be uploaded.");
                return null;
            }

            if (!string.IsNullOrEmpty(result.DeltaPackageError))
            {
                taskLog.Verbose("Applying delta failed with message '" + result.DeltaPackageError + "' so we can't perform a delta upload, entire package will be uploaded.");
                return null;
            }

            return result;
        }
    }

    /// <summary>
    /// Returns the fraction saved, rounded to four decimals; for example, original 3000 and delta
    /// 1000 give 1 - 0.3333 = 0.6667.
    /// </summary>
    private static double CalculateDeltaSaving(long originalSize, long deltaSize)
    {
        return Math.Round(1.0 - ((double)deltaSize / originalSize), 4);
    }

    private static bool DeltaFileSizeOverThreshold(long deltaSize, long newPackageSize)
    {
        return deltaSize >= (newPackageSize * DeltaFileSizeThreshold);
    }
}
