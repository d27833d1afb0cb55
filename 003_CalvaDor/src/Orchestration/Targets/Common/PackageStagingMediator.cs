/*
 * Stages a deployment package on a remote agent by one of two routes. DownloadPackageOnAgent has
 * the agent fetch the package straight from its feed, then reads the size, hash and remote path
 * from the output variables it returns. DownloadPackageAndPushToAgent downloads the package
 * locally and then tries, in order, an exact cached copy on the agent, a delta against a package
 * the agent already holds, and finally a full upload. Every agent-side step runs through the
 * endpoint with the same precondition checks. Each delta failure falls back to the full upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities;
using Octopus.Diagnostics;
using Octopus.Tentacle.Contracts;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Halibut;
using Octopus.Core.Packages;
using Octopus.Core.Variables;

namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageStagingMediator : IPackageStagingMediator
    {
        /// <summary>
        /// A delta is abandoned when it is at least 80% of the new package's size; for example,
        /// with a 100 MB package, a delta of 80 MB or more leads to a full upload.
        /// </summary>
        const double DeltaFileSizeThreshold = 0.8;
        readonly IRemoteEndpointFacade endpoint;
        readonly IPackageStagingCommandFactory commandFactory;
        readonly IPackageDeltaFactory packageDeltaFactory;
        readonly IOctopusFileSystem fileSystem;
        readonly ILogWithContext log = Octopus.Shared.Diagnostics.Log.Octopus();

        public PackageStagingMediator(IRemoteEndpointFacade endpoint, IPackageStagingCommandFactory commandFactory, IPackageDeltaFactory packageDeltaFactory, IOctopusFileSystem fileSystem)
        {
            this.endpoint = endpoint;
            this.commandFactory = commandFactory;
            this.packageDeltaFactory = packageDeltaFactory;
            this.fileSystem = fileSystem;
        }

        public StagedPackage DownloadPackageOnAgent(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            var packageFeed = deploymentPackageDownloader.GetPackageFeedFor(packageIdentity);
            using (log.OpenBlock("Download package {0} directly from {1}", packageIdentity, packageFeed.GetDescription()))
            {
                // Checked before any command is built, so an unsupported feed fails without
                // contacting the agent.
                if (!packageFeed.SupportsDownloadOnAgent)
                    throw new NotSupportedException($"The {packageFeed.GetDescription()} does not support downloading packages directly on the agent.");

                var stageCommand = commandFactory.DownloadPackage(packageIdentity.PackageId, packageIdentity.Version, packageFeed.GetConfiguration(), preconditions, deploymentPackageDownloader.PackageCachePolicy);
                // Only a result that passes EnsureSuccessful reaches the output variable reads
                // below.
                var downloadResult = endpoint.ExecuteCommand(stageCommand, preconditions).EnsureSuccessful();

                // long.Parse throws if the reported size is not a whole number.
                var packageLength = long.Parse(downloadResult.OutputVariables[SpecialVariables.StagedPackageSize].Value);
                var hash = downloadResult.OutputVariables[SpecialVariables.StagedPackageHash];
                var fullPathOnRemoteMachine = downloadResult.OutputVariables[SpecialVariables.StagedPackageFullPathOnRemoteMachine].Value;

                // The staged package keeps the requested identity; only the path comes from the
                // agent.
                var stagedPackage = new StagedPackage(packageIdentity, fullPathOnRemoteMachine);

                log.Verbose($"Successfully staged {packageIdentity.PackageId} version {packageIdentity.Version} ({packageLength.ToFileSizeString()}) with SHA1 {hash} directly from {packageFeed.GetDescription()} to '{fullPathOnRemoteMachine}'.");
                log.Info($"Staged {packageIdentity.PackageId} version {packageIdentity.Version} ({packageLength.ToFileSizeString()}) from {packageFeed.GetDescription()}.");

                log.Finish();
                return stagedPackage;
            }
        }

        /// <inheritdoc/>
        public StagedPackage DownloadPackageAndPushToAgent(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            using (log.OpenBlock("Upload package {0}", packageIdentity))
            {
                // The package is downloaded to the server first because every later route needs
                // its hash, size or file, including the cache lookup.
                var package = deploymentPackageDownloader.DownloadPackage(packageIdentity);
                var stagedPackage = PushPackage(packageIdentity, package, deploymentPackageDownloader, deltaCompressionOptions, packageCacheOptions, preconditions);

                log.Finish();
                return stagedPackage;
            }
        }

        private StagedPackage PushPackage(PackageIdentity packageIdentity, StoredPackage packageToPush, IDeploymentPackageDownloader deploymentPackageDownloader, DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // A cache hit returns at once, skipping both the delta and the upload.
            if (packageCacheOptions == PackageCacheOptions.AttemptToRetrievePackageFromCache)
            {
                if (TryFindPackageInCache(packageToPush, preconditions, out var cachedPackage))
                {
                    return cachedPackage;
                }
            }
            else
            {
                log.Info("Skipping the package cache because it has been disabled, or this deployment target does not support caching");
            }

            if (deltaCompressionOptions == DeltaCompressionOptions.AttemptToUseDelta)
            {
                // Returns None only when the agent reports no candidate packages. Once a candidate
                // exists, the result is Some even if the delta path fell back to a full upload, so
                // no second upload happens here.
                var result = PushPackageWithDeltaCompression(packageToPush, packageIdentity, deploymentPackageDownloader, preconditions);
                if (result.Some())
                    return result.Value;
            }
            else
            {
                log.Info("Skipping delta compression because it has been disabled, or this deployment target does not support delta compression");
            }

            return PushEntirePackage(packageToPush);
        }

        private bool TryFindPackageInCache(StoredPackage packageToPush, IEnumerable<ITargetPreconditionCheck> preconditions, out StagedPackage stagedPackage)
        {
            var stageCommand = commandFactory.FindPackage(packageToPush.PackageId, packageToPush.Version, packageToPush.Hash, PackageSearchOptions.ExactMatchOnly, preconditions);
            var result = endpoint.ExecuteCommand(stageCommand, preconditions).EnsureSuccessful();

            if (result.CalamariFoundPackage)
            {
                // Only the first found package is used, and the staged package takes its ID,
                // version and remote path from it rather than from packageToPush.
                var matchingPackage = result.FoundPackages[0];

                log.Info($"Package {packageToPush.PackageId} version {packageToPush.Version} found in cache. " +
                         $"No need to upload this {packageToPush.Size.ToFileSizeString()} package. Using {matchingPackage.RemotePath}");
                stagedPackage = new StagedPackage(matchingPackage.PackageId, matchingPackage.Version, matchingPackage.RemotePath);
                return true;
            }

            {
                stagedPackage = null;
                return false;
            }
        }

        private Maybe<StagedPackage> PushPackageWithDeltaCompression(StoredPackage packageToPush, PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // Any package found here is a candidate delta base; the log below calls them earlier
            // versions.
            var stageCommand = commandFactory.FindPackage(packageToPush.PackageId, packageToPush.Version, packageToPush.Hash, PackageSearchOptions.FindSimilarPackages, preconditions);
            var result = endpoint.ExecuteCommand(stageCommand, preconditions).EnsureSuccessful();

            if (result.FoundPackages.Any())
                return Maybe<StagedPackage>.Some(TryPushPackageAsDelta(deploymentPackageDownloader.GetPackageFeedWithLocalCacheFor(packageIdentity), packageToPush, result.FoundPackages, preconditions));

            log.Info("No earlier versions of " + packageToPush.PackageId + " were found on the target so we can't perform a delta upload.");

            return Maybe<StagedPackage>.None;
        }

        private StagedPackage PushEntirePackage(StoredPackage packageToPush)
        {
            log.Info("Uploading package " + packageToPush.PackageId + " (" + packageToPush.Size.ToFileSizeString() + ")...");

            // The file on the agent is named with the cached file name built from ID, version and
            // extension.
            var fileName = PackageName.ToCachedFileName(packageToPush.PackageId, packageToPush.Version, packageToPush.FileExtension);
            var progressMessage = $"Uploading: {fileName}";
            // The stream stays open until UploadFile returns, and read progress is reported
            // through the log.
            using (var packageStream = packageToPush.Open(fileSystem))
            {
                var pushCommand = endpoint.UploadFile(
                    fileName,
                    DataStream.FromStream(
                        packageStream,
                        p => log.UpdateProgress(p, progressMessage)));

                // The remote path comes from the upload result, not from the local package.
                return new StagedPackage(packageToPush.PackageId, packageToPush.Version, pushCommand.FullPath);
            }
        }

        StagedPackage TryPushPackageAsDelta(
            IPackageFeedWithLocalCache packageFeed,
            StoredPackage packageToPush,
            IEnumerable<FoundPackage> existingRemotePackages,
            IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            StoredPackage nearestLocalPackage = null;
            FoundPackage nearestRemotePackage = null;

            // Uses the first remote package that also sits in the local cache under the same ID,
            // version and hash. The delta is built from the local copy and applied to the remote
            // copy, so the two must be the same file.
            foreach (var remotePackage in existingRemotePackages)
            {
                nearestLocalPackage = packageFeed.GetLocallyCachedPackageOrDefault(remotePackage.PackageId, remotePackage.Version, remotePackage.Hash);

                if (nearestLocalPackage != null)
                {
                    nearestRemotePackage = remotePackage;
                    log.Info($"Found matching version {nearestLocalPackage.Version}: {nearestLocalPackage.FullPath}");
                    break;
                }
            }

            // nearestLocalPackage is overwritten on each iteration, so null here means that no
            // candidate matched.
            if (nearestLocalPackage == null)
            {
                log.Verbose("Found no locally cached versions of " + packageToPush.PackageId +
                            " so we can't perform a delta upload, entire package will be uploaded.");
                return PushEntirePackage(packageToPush);
            }

            var result = UploadAndApplyDelta(packageToPush, nearestLocalPackage, nearestRemotePackage.RemotePath, preconditions);

            // Covers both a non-zero exit code and a delta error message reported by the agent, as
            // the two log texts show.
            if (result.PackageDeltaWasUnsuccessful)
            {
                log.Verbose(result.WasUnsuccessful
                    ? $"Applying delta failed with exit code {result.ExitCode} so we can't perform a delta upload, entire package will be uploaded."
                    : $"Applying delta failed with message '{result.DeltaPackageError}' so we can't perform a delta upload, entire package will be uploaded.");
                return PushEntirePackage(packageToPush);
            }

            // This can happen if we took the tentacle down in the middle of a delta application
            // where to old version of Calamari just leaves the file be.
            if (result.PackageVerification == null)
            {
                return PushEntirePackage(packageToPush);
            }

            //if everything worked so far, check if the new package is actually the one we need
            //Up until now, blindly assumed that the result of applying the delta was the correct package
            if (DeltaScriptResult.Matches(result, packageToPush.Hash))
            {
                var stagedPackage = new StagedPackage(packageToPush.PackageId, packageToPush.Version, result.PackageVerification.FullPathOnRemoteMachine);

                log.Info($"Delta for package {stagedPackage.PackageId} v{stagedPackage.Version} successfully uploaded and applied.");
                return stagedPackage;
            }

            log.Verbose("Applying delta created from " + nearestLocalPackage.FullPath + " failed, entire package will be uploaded.");

            if (!DeltaScriptResult.Matches(result, packageToPush.Hash))
            {
                log.Verbose("Expected hash: " + packageToPush.Hash + " Actual hash: " + result.PackageVerification.Hash);
            }

            return PushEntirePackage(packageToPush);
        }

        /// <summary>
        /// Names the delta file
        /// {id}.{baseVersion}_{baseHash8}_to_{newVersion}_{newHash8}.octodelta. For example, ID A
        /// with base 1.0.0 (hash abcdef12…) and target 1.1.0 (hash 12345678…) gives
        /// A.1.0.0_ABCDEF12_to_1.1.0_12345678.octodelta when escaping leaves those parts unchanged.
        /// A hash shorter than eight characters makes Substring throw.
        /// </summary>
        public string VersionAndHashFragment(StoredPackage targetPackage, StoredPackage availablePackage)
        {
            string VersionAndHashFragment(StoredPackage pkg)
            {
                //It should be unlikely that somebody has filenames that contain characters that are not legal on the destination OS
                //But when the source OS is Windows, it's particularly likely that the version number is not OS-safe on other platforms
                return FileNameEscaper.Escape(pkg.Version.ToString()) + "_" + pkg.Hash.Substring(0, 8).ToUpperInvariant();
            }
            return FileNameEscaper.Escape(targetPackage.PackageId) + "."
                + VersionAndHashFragment(availablePackage) + "_to_" + VersionAndHashFragment(targetPackage) + ".octodelta";
        }

        ScriptResult UploadAndApplyDelta(StoredPackage packageToPush, StoredPackage nearestLocalPackage, string fullPathOnRemoteMachine, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            log.InfoFormat("Building delta for {0}", packageToPush);
            log.Info("Using package " + nearestLocalPackage.FullPath + " with hash " + nearestLocalPackage.Hash + " for creating delta.");
            ScriptResult result;
            // A null signature path returns a zero exit code result without uploading anything;
            // the checks in TryPushPackageAsDelta then decide whether the full package is
            // uploaded.
            var localPackageSignaturePath = packageDeltaFactory.BuildSignature(nearestLocalPackage.FullPath);
            if (localPackageSignaturePath == null) return new ScriptResult(0, new ScriptOutputFilter());

            var packageHash = VersionAndHashFragment(packageToPush, nearestLocalPackage);
            // The delta stream is disposed only after the apply command has run, because
            // ApplyDelta is given the open stream.
            using (var deltaFile = packageDeltaFactory.BuildDelta(packageToPush.FullPath, localPackageSignaturePath, packageHash))
            {
                if (deltaFile == null) return new ScriptResult(0, new ScriptOutputFilter());

                // For example, a 100 MB package with a 25 MB delta gives 1 - 0.25 = 0.75, which is
                // logged as a 75% size reduction.
                log.Info($"Original package was {packageToPush.Size.ToFileSizeString()}, delta file is {deltaFile.Length.ToFileSizeString()} ({CalculateDeltaSaving(packageToPush.Size, deltaFile.Length) * 100}% size reduction).");

                if (DeltaFileSizeOverThreshold(deltaFile.Length, packageToPush.Size))
                {
                    log.Info($"Generated delta file size was within {DeltaFileSizeThreshold * 100}% of the full package, going to upload the entire package.");
                    // This result goes back to TryPushPackageAsDelta, whose failure and
                    // verification checks lead to a full upload.
                    result = ScriptResult.Nothing();
                }
                else
                {
                    log.InfoFormat("Uploading and applying delta {0}", packageHash);
                    var applyCommand = commandFactory.ApplyDelta(nearestLocalPackage, deltaFile, fullPathOnRemoteMachine, packageHash, PackageName.ToCachedFileName(packageToPush.PackageId, packageToPush.Version, packageToPush.FileExtension), preconditions);
                    // Not wrapped in EnsureSuccessful, so a failed apply is returned for the
                    // caller to fall back on instead of throwing here.
                    result = endpoint.ExecuteCommand(applyCommand, preconditions);
                }
            }

            return result;
        }

        /// <summary>
        /// Rounded to four decimal places, so the logged percentage keeps at most two decimals. The
        /// division is done in double, so an original size of zero gives infinity or NaN rather
        /// than throwing.
        /// </summary>
        static double CalculateDeltaSaving(long originalSize, long deltaSize) => Math.Round(1 - ((double)deltaSize / originalSize), 4);

        static bool DeltaFileSizeOverThreshold(long deltaSize, long newPackageSize)
        {
            // The comparison is inclusive: with a 100-byte package, an 80-byte delta is over the
            // threshold and a 79-byte delta is not.
            return deltaSize >= (newPackageSize * DeltaFileSizeThreshold);
        }
    }
}
