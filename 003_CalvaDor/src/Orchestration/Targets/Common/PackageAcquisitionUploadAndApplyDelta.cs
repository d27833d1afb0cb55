/*
 * Builds a binary delta between a locally held earlier version and the new package, and rejects it
 * when it saves too little. Otherwise it asks the target to apply the delta to its copy of the
 * earlier version. Every failure returns null, which callers treat as a signal to upload the whole
 * package; success returns the target's response carrying the rebuilt file's hash and path.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using StoredPackage = Octopus.Core.Packages.StoredPackage;


namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageAcquisitionUploadAndApplyDelta : IPackageAcquisitionUploadAndApplyDelta
    {
        // If delta size is at least this fraction of the new package, just send the new package.
        const double DeltaFileSizeThreshold = 0.8;

        readonly IPackageDeltaFactory packageDeltaFactory;

        public PackageAcquisitionUploadAndApplyDelta(IPackageDeltaFactory packageDeltaFactory)
        {
            this.packageDeltaFactory = packageDeltaFactory;
        }

        public async Task<PackageDeltaActionResult?> Execute(StoredPackage packageToPush,
            StoredPackage nearestLocalPackage,
            string fullPathOnRemoteMachine,
            IPackageAcquisitionService execs,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            taskLog.InfoFormat("Building delta for {0}", packageToPush);
            taskLog.Info($"Using package {nearestLocalPackage.FullPath} with hash {nearestLocalPackage.Hash} for creating delta.");

            // The signature is taken from the earlier version, and the delta is then computed from
            // the new package against it, so the delta describes how to turn the old file into the
            // new one.
            var signature = packageDeltaFactory.BuildSignature(nearestLocalPackage.FullPath, taskLog);
            if (signature == null)
                return null;

            var deltaName = GetPackageDeltaName(packageToPush, nearestLocalPackage);

            // The using declaration keeps the delta open until the method returns, which is after
            // ApplyDelta has been awaited, so the upload can still read it.
            using var delta = packageDeltaFactory.BuildDelta(packageToPush.FullPath, signature, deltaName, taskLog);
            if (delta == null)
                return null;

            taskLog.Info(
                $"Original package was {packageToPush.Size.ToFileSizeString()}, delta file is {delta.Length.ToFileSizeString()} ({GetPackageSizeReductionPercentage(packageToPush.Size, delta.Length) * 100d}% size reduction).");

            // Example: for a 10,000,000-byte package the cutoff is 8,000,000 bytes. A delta of
            // exactly 8,000,000 bytes is rejected, while one of 7,999,999 bytes is uploaded.
            if (IsDeltaExcessivelyLarge(delta.Length, packageToPush.Size))
            {
                taskLog.Info($"Generated delta file size was within {DeltaFileSizeThreshold * 100}% of the full package, going to upload the entire package.");
                return null;
            }

            taskLog.InfoFormat("Uploading and applying delta {0}", deltaName);

            var packageFileName = PackageName.ToCachedFileName(packageToPush.PackageId, packageToPush.Version, packageToPush.FileExtension);

            var deltaResponse = await execs.ApplyDelta(
                nearestLocalPackage,
                delta,
                fullPathOnRemoteMachine,
                deltaName,
                packageFileName,
                taskLog,
                cancellationToken
            );

            if (!deltaResponse.WasSuccessful)
            {
                taskLog.Verbose($"Applying delta failed with exit code {deltaResponse.ExitCode} so we can't perform a delta upload, entire package will be uploaded.");
                return null;
            }

            // A run that reports success can still carry a delta error message, so both checks
            // must pass before the response is returned.
            if (!string.IsNullOrEmpty(deltaResponse.DeltaPackageError))
            {
                taskLog.Verbose($"Applying delta failed with message '{deltaResponse.DeltaPackageError}' so we can't perform a delta upload, entire package will be uploaded.");
                return null;
            }

            return deltaResponse;
        }

        /// <summary>
        /// Produces "&lt;escaped id&gt;.&lt;basis version&gt;_&lt;BASIS HASH8&gt;_to_&lt;new
        /// version&gt;_&lt;NEW HASH8&gt;.octodelta", naming both versions and both hash prefixes.
        /// </summary>
        internal static string GetPackageDeltaName(StoredPackage targetPackage, StoredPackage availablePackage)
        {
            //deltas are generated and applied within a single acquire package step, so it doesn't matter what the name is
            return $"{FileNameEscaper.Escape(targetPackage.PackageId)}.{PackageString(availablePackage)}_to_{PackageString(targetPackage)}.octodelta";
        }

        internal static string PackageString(StoredPackage pkg)
        {
            // Requires a hash of at least 8 characters, since the range slice throws on shorter
            // strings. For example, version 1.2.0 with hash "a1b2c3d4ef…" gives "1.2.0_A1B2C3D4"
            // when escaping leaves the version unchanged.
            return FileNameEscaper.Escape(pkg.Version.ToString()) + "_" + pkg.Hash[..8].ToUpperInvariant();
        }

        internal static double GetPackageSizeReductionPercentage(long originalSize, long deltaSize)
        {
            // Returns a fraction, not a percent, rounded to four places. A 1000-byte package with
            // a 250-byte delta gives 1 - 0.25 = 0.75, which is logged as 75% after the caller
            // multiplies by 100.
            return Math.Round(1d - ((double)deltaSize / originalSize), 4);
        }

        internal static bool IsDeltaExcessivelyLarge(long deltaSize, long newPackageSize)
        {
            return deltaSize >= (newPackageSize * DeltaFileSizeThreshold);
        }
    }
}
