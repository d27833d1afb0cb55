/*
 * Gets a package onto a deployment target in one of two ways: the target downloads it from the
 * feed itself, or the package is fetched here and uploaded. An upload first reuses an identical
 * package already on the target. Failing that, it sends a delta against an older version that both
 * sides hold, and otherwise it uploads the whole file. Commands are built by the staging command
 * factory and run through the remote endpoint facade, and the delta factory builds signatures and
 * deltas locally. Both public methods return a StagedPackage recording the remote path, hash and
 * size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Packages;
using Octopus.Core.Resources.Versioning;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Common
{
    public class PackageStagingMediator : IPackageStagingMediator
    {
        /// <summary>
        /// Deltas of at least 80% of the new package's size are not sent; see
        /// DeltaFileSizeOverThreshold.
        /// </summary>
        private const double DeltaFileSizeThreshold = 0.80D;
        private readonly ILogWithContext log = Log.Octopus();
        private readonly IRemoteEndpointFacade endpoint;
        private readonly IPackageStagingCommandFactory commandFactory;
        private readonly IPackageDeltaFactory packageDeltaFactory;

        public PackageStagingMediator(IRemoteEndpointFacade endpoint, IPackageStagingCommandFactory commandFactory, IPackageDeltaFactory packageDeltaFactory)
        {
            this.endpoint = endpoint;
            this.commandFactory = commandFactory;
            this.packageDeltaFactory = packageDeltaFactory;
        }

        /// <summary>
        /// The target itself runs a download command and reports the file's size, SHA1 hash and
        /// path back as output variables, which are turned into package metadata here.
        /// </summary>
        public StagedPackage DownloadPackageOnAgent(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            var packageFeed = deploymentPackageDownloader.GetPackageFeedFor(packageIdentifier);

            using (log.OpenBlock("Download package {0} directly from {1}", packageIdentifier, packageFeed.GetDescription()))
            {
                // A feed that cannot be reached from the agent stops here with
                // NotSupportedException before any command is sent.
                if (packageFeed.SupportsDownloadOnAgent == false)
                {
                    throw new NotSupportedException("The " + packageFeed.GetDescription() + " does not support downloading packages directly on the agent.");
                }

                var downloadCommand = commandFactory.DownloadPackage(packageIdentifier.PackageId, packageIdentifier.Version, packageFeed.GetConfiguration(), preconditions, deploymentPackageDownloader.PackageCachePolicy);
                var downloadResult = endpoint.ExecuteCommand(downloadCommand, preconditions).EnsureSuccessful();

                // Int64.Parse throws if the reported size is not a plain integer. The extension is
                // taken from the remote file name, so a name ending in ".zip" gives ".zip".
                var size = Int64.Parse(downloadResult.OutputVariables[SpecialVariables.StagedPackageSize]);
                var hash = downloadResult.OutputVariables[SpecialVariables.StagedPackageHash];
                var remoteFilename = downloadResult.OutputVariables[SpecialVariables.StagedPackageFullPathOnRemoteMachine];
                var extension = System.IO.Path.GetExtension(remoteFilename);
                var md = new Core.Packages.Extraction.PackageMetadata(packageIdentifier.PackageId, packageIdentifier.Version, size, hash, extension);
                var package = new StagedPackage(md, remoteFilename, hash, size);

                log.Verbose($"Successfully downloaded {packageIdentifier} ({size.ToFileSizeString()}) with SHA1 {hash} directly from {packageFeed.GetDescription()} to '{remoteFilename}'.");
                log.Info($"Downloaded {packageIdentifier} ({size.ToFileSizeString()}) from {packageFeed.GetDescription()}.");
                log.Finish();

                return package;
            }
        }

        public StagedPackage DownloadPackageAndPushToAgent(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, bool deltaCompressionEnabled, bool isRawScripting, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            StagedPackage stagedPackage;

            using (log.OpenBlock("Upload package {0}", packageIdentifier))
            {
                // The package is always fetched into the local cache first, even when the target
                // later turns out to hold it already.
                var nearestLocalPackage = deploymentPackageDownloader.DownloadPackage(packageIdentifier);

                // Raw scripting overrides the caller's delta setting, so the whole package is
                // uploaded.
                if (isRawScripting && deltaCompressionEnabled)
                {
                    log.Info("Raw scripting has been enabled so delta compression checks will not take place.");
                    deltaCompressionEnabled = false;
                }

                if (deltaCompressionEnabled == false)
                {
                    stagedPackage = PushEntirePackage(nearestLocalPackage);
                }
                else
                {
                    // Asks the target about packages matching the id, version and hash. The reply
                    // says whether the package itself was found, and it lists candidate packages;
                    // when found, the first listed one supplies the remote path.
                    var queryCommand = commandFactory.FindPackage(nearestLocalPackage.PackageId, nearestLocalPackage.Version, nearestLocalPackage.Hash, preconditions);
                    var queryResult = endpoint.ExecuteCommand(queryCommand, preconditions).EnsureSuccessful();

                    if (queryResult.CalamariFoundPackage)
                    {
                        var path = queryResult.FoundPackages[0].FullPathOnRemoteMachine;
                        log.Info($"Package {nearestLocalPackage} found in cache. No need to upload this {nearestLocalPackage.Size.ToFileSizeString()} package. Using {path}");
                        stagedPackage = new StagedPackage(nearestLocalPackage.Metadata, path, nearestLocalPackage.Hash, nearestLocalPackage.Size);
                    }
                    else if (queryResult.FoundPackages.Any())
                    {
                        // Other versions on the target make a delta possible; the feed with a
                        // local cache is used to find a local copy of one of them.
                        stagedPackage = TryPushPackageAsDelta(deploymentPackageDownloader.GetPackageFeedWithLocalCacheFor(packageIdentifier), nearestLocalPackage, queryResult.FoundPackages, preconditions);
                    }
                    else
                    {
                        log.Info($"No earlier versions of {packageIdentifier.PackageId} were found on the target so we can't perform a delta upload.");
                        stagedPackage = PushEntirePackage(nearestLocalPackage);
                    }
                }

                log.Finish();
            }

            return stagedPackage;
        }

        private StagedPackage PushEntirePackage(StoredPackage packageToPush)
        {
            var packageFileSize = ((long)packageToPush.Size).ToFileSizeString();
            log.Info($"Uploading package {packageToPush.PackageId} ({packageFileSize})...");
            var path = packageToPush.Metadata.GetFileName();
            var progressMessage = $"Uploading: {path}";
            using (var packageStream = packageToPush.Open())
            {
                // The remote name is the package file name plus "-" and a new GUID, so repeated
                // uploads of the same package get distinct names. The returned path, hash and
                // length come from the endpoint's upload result, not from local metadata.
                var result = endpoint.UploadFile($"{path}-{Guid.NewGuid()}", Halibut.DataStream.FromStream(packageStream, progress => log.UpdateProgress(progress, progressMessage)));
                return new StagedPackage(packageToPush.Metadata, result.FullPath, result.Hash, result.Length);
            }
        }

        /// <summary>
        /// Picks the first remote package, in the order given, whose id, version and hash are also
        /// in the local cache, since a delta needs the same base file on both sides. It falls back
        /// to a full upload when no base is found, when applying fails, when no verification comes
        /// back, or when the rebuilt package's hash differs from the local one.
        /// </summary>
        private StagedPackage TryPushPackageAsDelta(IPackageFeedWithLocalCache packageFeed, StoredPackage packageToPush, IEnumerable<StagedPackage> existingRemotePackages, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            StoredPackage nearestLocalPackage = null;
            StagedPackage nearestRemotePackage = null;

            foreach (var remotePackage in existingRemotePackages)
            {
                // SemanticVersion.Parse throws on a remote version string it cannot parse, and
                // that exception is not caught in this class.
                nearestLocalPackage = packageFeed.GetLocallyCachedPackageOrDefault(remotePackage.Package.PackageId, SemanticVersion.Parse(remotePackage.Package.Version), remotePackage.Hash);

                if (nearestLocalPackage != null)
                {
                    nearestRemotePackage = remotePackage;
                    log.Info($"Found matching version {nearestLocalPackage.Version}: {nearestLocalPackage.FullPath}");
                    break;
                }
            }

            if (nearestLocalPackage == null)
            {
                log.Verbose($"Found no locally cached versions of {packageToPush.PackageId} so we can't perform a delta upload, entire package will be uploaded.");
                return PushEntirePackage(packageToPush);
            }

            var uploadAndApplyResult = UploadAndApplyDelta(packageToPush, nearestLocalPackage, nearestRemotePackage.FullPathOnRemoteMachine, preconditions);

            if (uploadAndApplyResult.PackageDeltaWasUnsuccessful)
            {
                log.Verbose(uploadAndApplyResult.WasUnsuccessful ? $"Applying delta failed with exit code {uploadAndApplyResult.ExitCode} so we can't perform a delta upload, entire package will be uploaded." : $"Applying delta failed with message '{uploadAndApplyResult.DeltaPackageError}' so we can't perform a delta upload, entire package will be uploaded.");
                return PushEntirePackage(packageToPush);
            }

            // Without PackageVerification there is no remote path or hash to build the
            // StagedPackage from, so the whole package is sent.
            if(uploadAndApplyResult.PackageVerification == null)
            {
                return PushEntirePackage(packageToPush);
            }

            // The delta result is used only when it matches the local hash; the StagedPackage then
            // takes its path, hash and length from the verification.
            if (DeltaScriptResult.Matches(uploadAndApplyResult, packageToPush.Hash))
            {
                var package = new StagedPackage(packageToPush.Metadata, uploadAndApplyResult.PackageVerification.FullPathOnRemoteMachine, uploadAndApplyResult.PackageVerification.Hash, uploadAndApplyResult.PackageVerification.Length);
                log.Info($"Delta for package {package.Package} successfully uploaded and applied.");
                return package;
            }
            log.Verbose($"Applying delta created from {nearestLocalPackage.FullPath} failed, entire package will be uploaded.");
            if (!DeltaScriptResult.Matches(uploadAndApplyResult, packageToPush.Hash))
            {
                log.Verbose($"Expected hash: {packageToPush.Hash} Actual hash: {uploadAndApplyResult.PackageVerification.Hash}");
            }
            return PushEntirePackage(packageToPush);
        }

        /// <summary>
        /// Builds a signature of the local base package and a delta from that base to the new
        /// package, then runs the apply command on the target against the remote base at
        /// fullPathOnRemoteMachine. A missing signature or delta returns a ScriptResult built from
        /// 0 and an empty ScriptOutputFilter without contacting the target, and an oversize delta
        /// returns ScriptResult.Nothing(). TryPushPackageAsDelta judges each of these results by
        /// its properties.
        /// </summary>
        private ScriptResult UploadAndApplyDelta(StoredPackage packageToPush, StoredPackage nearestLocalPackage, string fullPathOnRemoteMachine, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            ScriptResult result;

            using (log.OpenBlock("Building delta for {0}", packageToPush.Metadata))
            {
                log.Info($"Using package {nearestLocalPackage.FullPath} with hash {nearestLocalPackage.Hash} for creating delta.");

                var signature = packageDeltaFactory.BuildSignature(nearestLocalPackage.FullPath);
                if (signature == null)
                {
                    return new ScriptResult(0, new ScriptOutputFilter());
                }

                // The name of the delta package to upload to Tentacle
                var deltaPackageName = $"{packageToPush.PackageId}.{nearestLocalPackage.VersionAndHashFragment}_to_{packageToPush.VersionAndHashFragment}.octodelta";

                using (var delta = packageDeltaFactory.BuildDelta(packageToPush.FullPath, signature, deltaPackageName))
                {
                    if (delta == null)
                    {
                        return new ScriptResult(0, new ScriptOutputFilter());
                    }

                    // The saving is shown as a percentage: CalculateDeltaSaving returns a fraction
                    // rounded to four places, and it is multiplied by 100 here.
                    log.Info($"Original package was {((long)packageToPush.Size).ToFileSizeString()}, delta file is {delta.Length.ToFileSizeString()} ({CalculateDeltaSaving(packageToPush.Size, delta.Length)*100}% size reduction).");

                    // Example: a 100 MB package with an 85 MB delta is over the 80% threshold, so
                    // no apply command runs; a 30 MB delta would be uploaded and applied.
                    if (DeltaFileSizeOverThreshold(delta.Length, packageToPush.Size))
                    {
                        log.Info($"Generated delta file size was within {DeltaFileSizeThreshold * 100}% of the full package, going to upload the entire package.");
                        result = ScriptResult.Nothing();
                    }
                    else
                    {
                        using (log.OpenBlock("Uploading and applying delta {0}", deltaPackageName))
                        {
                            var applyCommand = commandFactory.ApplyDelta(nearestLocalPackage, delta, fullPathOnRemoteMachine, deltaPackageName, packageToPush.Metadata.GetFileName(), preconditions);
                            result = endpoint.ExecuteCommand(applyCommand, preconditions);
                            log.Finish();
                        }
                    }
                }

                log.Finish();
            }

            return result;
        }

        /// <summary>
        /// Example: 1,000 bytes reduced to a 250-byte delta gives 1 − 0.25 = 0.75. An original size
        /// of 0 gives an infinite or NaN result from double division rather than an exception.
        /// </summary>
        static double CalculateDeltaSaving(long originalSize, long deltaSize)
        {
            return Math.Round(1 - ((double)deltaSize / originalSize), 4);
        }

        /// <summary>
        /// True when the delta is at least 80% of the new package size. Equality counts as over, so
        /// a delta of exactly 80% is not used.
        /// </summary>
        static bool DeltaFileSizeOverThreshold(long deltaSize, long newPackageSize)
        {
            return deltaSize >= (newPackageSize * DeltaFileSizeThreshold);
        }
    }
}
