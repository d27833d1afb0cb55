/*
 * Gets a package onto the agent and describes it as a StagedPackage holding the remote path, hash
 * and size. Either the agent downloads it from the feed itself, or the package is fetched here and
 * pushed. When pushing, a FindPackage command first asks the agent for cached copies, and an exact
 * hash match is reused. Other found versions lead to a delta built against a local copy of one of
 * them. A full upload is the fallback when there is no local base, the delta is too large or
 * fails, or verification does not match. Local copies come from the built-in feed when the feed
 * URI is its source, and otherwise from the package store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Shared;
using Octopus.Shared.BuiltInFeed;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public class PackageUploadMediator
    {
        /// <summary>
        /// Example: for a 10,000,000-byte package, any delta of 8,000,000 bytes or more is
        /// discarded and the full package is sent.
        /// </summary>
        const double DeltaFileSizeThreshold = 0.8; // Delta file must be smaller than 80% of new package size to be considered worthwhile

        readonly ILog log = Log.Octopus();
        readonly ITentacleFacade tentacle;
        readonly ICommandFactory commandFactory;
        readonly IPackageStore packageStore;
        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly IPackageDeltaFactory packageDeltaFactory;
        readonly ISemaphore semaphore;

        /// <summary>
        /// Created once in the constructor and reused for every built-in feed lookup in
        /// PackageExist and FindLocalPackage.
        /// </summary>
        readonly INuGetFeed builtInFeed;

        public PackageUploadMediator(ITentacleFacade tentacle, ICommandFactory commandFactory, IPackageStore packageStore, IBuiltInPackageRepository builtInPackageRepository, IPackageDeltaFactory packageDeltaFactory, ISemaphore semaphore)
        {
            this.tentacle = tentacle;
            this.commandFactory = commandFactory;
            this.packageStore = packageStore;
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageDeltaFactory = packageDeltaFactory;
            this.semaphore = semaphore;
            builtInFeed = builtInPackageRepository.CreateRepository();
        }

        /// <summary>
        /// Lets the agent fetch the package itself using the feed's id, URI, credentials and cache
        /// policy. The result goes through EnsureSuccessful before its output variables are read.
        /// </summary>
        public StagedPackage DownloadPackageOnAgent(PackageAcquisition acquisition)
        {
            using (log.OpenBlock("Download package {0} {1} from {2}", acquisition.Package.PackageId, acquisition.Package.Version, acquisition.Feed.FeedUri))
            {
                var result = tentacle.ExecuteCommand(commandFactory.DownloadPackage(
                    acquisition.Package.PackageId,
                    acquisition.Package.Version,
                    acquisition.Feed.Id,
                    acquisition.Feed.FeedUri,
                    acquisition.Feed.FeedUsername,
                    acquisition.Feed.FeedPassword,
                    acquisition.PackageCachePolicy))
                    .EnsureSuccessful();

                // The staged package is built from three output variables the agent sets;
                // long.Parse throws if the reported size is not an integer.
                var stagedPackage = new StagedPackage(acquisition.Package,
                    result.OutputVariables[SpecialVariables.StagedPackageFullPathOnRemoteMachine],
                    result.OutputVariables[SpecialVariables.StagedPackageHash],
                    long.Parse(result.OutputVariables[SpecialVariables.StagedPackageSize]));

                log.Finish();
                return stagedPackage;
            }
        }

        /// <summary>
        /// The locally downloaded stream stays open for the whole method and is disposed when it
        /// returns, including on the cache-hit path.
        /// </summary>
        public StagedPackage DownloadPackageAndPushToAgent(PackageAcquisition acquisition, PackageToAcquire packageToAcquire)
        {
            using (log.OpenBlock("Upload package {0} {1}", acquisition.Package.PackageId, acquisition.Package.Version))
            using (var package = packageToAcquire.Download())
            {
                // This hash of the package as downloaded here is what the agent matches against,
                // and later what a delta result must reproduce.
                var hashOfPackage = packageToAcquire.Hash;

                var scriptResult = tentacle.ExecuteCommand(
                    commandFactory.FindPackage(acquisition.Package.PackageId, acquisition.Package.Version, hashOfPackage))
                    .EnsureSuccessful();

                // On an exact cache hit, the first found entry's remote path is used together with
                // the local hash and stream length, and nothing is uploaded.
                if (scriptResult.CalamariFoundPackage)
                {
                    log.InfoFormat("Package {0} {1} found in cache. No need to upload. Using {2}", acquisition.Package.PackageId, acquisition.Package.Version, scriptResult.FoundPackages[0].FullPathOnRemoteMachine);
                    return new StagedPackage(acquisition.Package, scriptResult.FoundPackages[0].FullPathOnRemoteMachine, hashOfPackage, package.Length);
                }

                // Found packages without an exact match are other versions on the agent that can
                // serve as a delta base; with none, the whole package is uploaded.
                var stagedPackage = scriptResult.FoundPackages.Any()
                    ? UploadPackageAsDelta(acquisition, scriptResult.FoundPackages, package, hashOfPackage)
                    : UploadPackage(acquisition, package);

                log.Finish();
                return stagedPackage;
            }
        }

        /// <summary>
        /// For the built-in feed only the id and version are looked up; for any other feed the
        /// whole metadata, including length and hash, goes to the package store.
        /// </summary>
        bool PackageExist(NuGetFeedProperties feed, PackageMetadata metadata)
        {
            if (builtInPackageRepository.IsBuiltInSource(feed.FeedUri))
            {
                var package = builtInFeed.GetPackage(metadata.PackageId, new SemanticVersion(metadata.Version));
                return package != null;
            }
            return packageStore.DoesPackageExist(metadata);
        }

        /// <summary>
        /// Returns null when the built-in feed lacks the package. Otherwise it builds metadata from
        /// the built-in package itself, so the version string, size and hash come from that package
        /// rather than from the metadata passed in.
        /// </summary>
        StoredPackage FindLocalPackage(NuGetFeedProperties feed, PackageMetadata metadata)
        {
            if (builtInPackageRepository.IsBuiltInSource(feed.FeedUri))
            {
                var package = builtInFeed.GetPackage(metadata.PackageId, new SemanticVersion(metadata.Version));
                if (package == null)
                    return null;

                // The computed hash is lower-cased before it is stored in the metadata.
                var hash = package.CalculateHash().ToLowerInvariant();
                var path = builtInPackageRepository.GetFilePath(package);

                return new StoredPackage(
                    new PackageMetadata(
                        package.PackageId,
                        package.Version.ToString(),
                        package.GetSize(),
                        hash
                    ),
                    path
                );
            }
            return packageStore.GetPackage(metadata);
        }

        StagedPackage UploadPackageAsDelta(PackageAcquisition acquisition, IEnumerable<StagedPackage> foundPackages, Stream package, string packageHash)
        {
            // Find the closest matching package version to use to create delta, if any
            StoredPackage nearestLocalPackage = null;
            StagedPackage foundPackage = null;
            // Candidates are tried in the order the agent reported them, and the first one that
            // also exists locally ends the search.
            foreach (var stagedPackage in foundPackages)
            {
                var packageMetaData = new PackageMetadata(stagedPackage.Package.PackageId, stagedPackage.Package.Version, stagedPackage.Length, stagedPackage.Hash);
                if (PackageExist(acquisition.Feed, packageMetaData))
                {
                    nearestLocalPackage = FindLocalPackage(acquisition.Feed, packageMetaData);
                    // If that candidate exists but cannot be loaded, the search stops anyway and
                    // later candidates are not tried, so the method falls back to a full upload.
                    if (nearestLocalPackage == null)
                        break;

                    foundPackage = stagedPackage;
                    log.InfoFormat("Found matching version {0}: {1}", nearestLocalPackage.Version, nearestLocalPackage.FullPath);
                    break;
                }
            }

            if (nearestLocalPackage == null)
            {
                log.VerboseFormat("Found no earlier versions of {0} {1}", acquisition.Package.PackageId, acquisition.Package.Version);
                return UploadPackage(acquisition, package);
            }
            var asSpecified = new PackageMetadata(acquisition.Package.PackageId, acquisition.Package.Version, package.Length, packageHash);
            // The delta is built from the local copy of the requested version, looked up under the
            // same feed rules as the base.
            var localVersion = FindLocalPackage(acquisition.Feed, asSpecified);

            // The agent's path of the chosen base goes into the ApplyDelta command alongside the
            // delta stream.
            var result = UploadAndApplyDelta(acquisition, nearestLocalPackage, localVersion, foundPackage.FullPathOnRemoteMachine)
                .EnsureSuccessful();

            // A result without a verification record gives nothing to compare with the expected
            // hash, so the full package is uploaded.
            if (result.PackageVerification == null)
            {
                return UploadPackage(acquisition, package);
            }

            // When the rebuilt file's hash matches the hash computed here, the remote path, hash
            // and length reported by the agent describe the staged package.
            if (DeltaScriptResult.Matches(result, packageHash))
            {
                var applied = new StagedPackage(acquisition.Package, result.PackageVerification.FullPathOnRemoteMachine, result.PackageVerification.Hash, result.PackageVerification.Length);
                log.InfoFormat("Package {0} {1} successfully uploaded to this server", applied.Package.PackageId, applied.Package.Version);
                return applied;
            }

            // Any other outcome logs the expected and actual hashes and ends in a full upload of
            // the same stream.
            log.WarnFormat("Applying delta created from {0} failed", nearestLocalPackage.FullPath);

            if (!DeltaScriptResult.Matches(result, packageHash))
            {
                log.WarnFormat("Expected hash: {0}, actual hash: {1}", packageHash, result.PackageVerification.Hash);
            }

            return UploadPackage(acquisition, package);
        }

        /// <summary>
        /// Returns a zero-exit placeholder ScriptResult whenever no delta is sent: no signature, no
        /// delta, a delta at or above the size threshold, or an exception while applying. Only a
        /// completed or cancelled remote apply comes back as the agent's own result. Signature and
        /// delta are built from local file paths under the shared semaphore.
        /// </summary>
        ScriptResult UploadAndApplyDelta(PackageAcquisition acquisition, StoredPackage nearestLocalPackage, StoredPackage package, string fullPathOnRemoteMachine)
        {
            using (log.OpenBlock("Building delta for {0} {1}", acquisition.Package.PackageId, acquisition.Package.Version))
            {
                log.InfoFormat("Using package {0} with hash {1} for creating delta", nearestLocalPackage.FullPath, nearestLocalPackage.Hash);

                var signatureFile = packageDeltaFactory.BuildSignature(nearestLocalPackage.FullPath, semaphore);
                if (signatureFile == null)
                    return new ScriptResult(0, new ScriptOutputFilter()); //no changes found; don't create delta

                // Example: id MyApp moving from 1.0.0 to 1.1.0 gives
                // MyApp.1.0.0_to_1.1.0.octodelta.
                var deltaFileName = string.Format("{0}.{1}_to_{2}.octodelta", acquisition.Package.PackageId, nearestLocalPackage.Version, acquisition.Package.Version);
                // The delta stream is disposed once the apply command has finished or been
                // abandoned.
                using (var packageDeltaFile = packageDeltaFactory.BuildDelta(package.FullPath, signatureFile, deltaFileName, semaphore))
                {
                    if (packageDeltaFile == null)
                        return new ScriptResult(0, new ScriptOutputFilter()); //no changes found; don't create delta

                    log.InfoFormat("Original package was {0}, delta file is {1}", package.Size.ToFileSizeString(), packageDeltaFile.Length.ToFileSizeString());

                    // The comparison uses the size of the local copy of the new version, not the
                    // length of the downloaded stream.
                    if (DeltaFileSizeOverThreshold(packageDeltaFile.Length, package.Size))
                    {
                        log.Info("Generated delta file size was within 80% of the full package");
                        return new ScriptResult(0, new ScriptOutputFilter()); //delta file is too large; don't use it
                    }


                    ScriptResult result;
                    using (log.OpenBlock("Uploading and applying delta {0}", deltaFileName))
                    {
                        try
                        {
                            result = tentacle.ExecuteCommand(commandFactory.ApplyDelta(nearestLocalPackage, packageDeltaFile, fullPathOnRemoteMachine, deltaFileName,
                                        string.Format("{0}.{1}.nupkg", acquisition.Package.PackageId, acquisition.Package.Version)));
                            // A failed apply falls back to a full upload; a cancelled one is
                            // returned so the caller's EnsureSuccessful still ends the step.
                            if (!result.WasCancelled)
                                result.EnsureSuccessful();
                        }
                        catch
                        {
                            // Any exception raised in the try block is swallowed and replaced by
                            // the same placeholder the early exits return.
                            return new ScriptResult(0, new ScriptOutputFilter());
                        }
                        log.Finish();
                    }

                    log.Finish();
                    return result;
                }
            }
        }

        /// <summary>
        /// True means the delta is too large. With a 1,000-byte package, an 800-byte delta gives
        /// 800 &gt;= 800 and is rejected, while a 799-byte delta is accepted.
        /// </summary>
        static bool DeltaFileSizeOverThreshold(long deltaSize, long newPackageSize)
        {
            return deltaSize >= newPackageSize*DeltaFileSizeThreshold;
        }

        /// <summary>
        /// Streams the whole package to the agent and builds the staged package from the path, hash
        /// and length that the upload response reports.
        /// </summary>
        StagedPackage UploadPackage(PackageAcquisition acquisition, Stream package)
        {
            log.InfoFormat("Uploading package {0} {1}", acquisition.Package.PackageId, acquisition.Package.Version);

            // Example: MyApp 1.2.0 becomes MyApp.1.2.0.nupkg and is uploaded as that name plus a
            // hyphen and a new GUID; Path.GetFileName keeps only the last segment if the id
            // contains path separators.
            var remoteFileName = string.Format("{0}.{1}.nupkg", acquisition.Package.PackageId, acquisition.Package.Version);
            // make sure the filename is unique, but also contains the remote file name, to help with debugging
            var uploadFileName = Path.GetFileName(remoteFileName) + "-" + Guid.NewGuid();

            var progressMessage = "Uploading: " + remoteFileName;
            // Upload progress is logged under the plain remote file name rather than the
            // GUID-suffixed one.
            var response = tentacle.UploadFile(uploadFileName,
                Halibut.DataStream.FromStream(package, p => log.UpdateProgress(p, progressMessage))
                );

            return new StagedPackage(acquisition.Package, response.FullPath, response.Hash, response.Length);
        }
    }
}
