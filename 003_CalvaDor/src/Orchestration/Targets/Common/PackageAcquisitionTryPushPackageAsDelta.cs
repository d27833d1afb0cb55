/*
 * Tries to deliver a package as a delta against a version already on the target. It falls back to
 * a full upload in each case where the delta cannot be used: no local copy of a basis version, a
 * null from the upload-and-apply step, or a rebuilt package whose hash differs from the expected
 * one. Only a hash-verified delta returns a staged package built here.
 */
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Extensibility.HostServices.Diagnostics;


namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageAcquisitionTryPushPackageAsDelta : IPackageAcquisitionTryPushPackageAsDelta
    {
        readonly IPackageAcquisitionGetLocalAndRemotePackagesForDelta packageAcquisitionGetLocalAndRemotePackagesForDeltas;
        readonly IPackageAcquisitionPushEntirePackage packageAcquisitionPushEntirePackage;
        readonly IPackageAcquisitionUploadAndApplyDelta packageAcquisitionUploadAndApplyDelta;

        public PackageAcquisitionTryPushPackageAsDelta(
            IPackageAcquisitionGetLocalAndRemotePackagesForDelta packageAcquisitionGetLocalAndRemotePackagesForDeltas,
            IPackageAcquisitionPushEntirePackage packageAcquisitionPushEntirePackage,
            IPackageAcquisitionUploadAndApplyDelta packageAcquisitionUploadAndApplyDelta)
        {
            this.packageAcquisitionGetLocalAndRemotePackagesForDeltas = packageAcquisitionGetLocalAndRemotePackagesForDeltas;
            this.packageAcquisitionPushEntirePackage = packageAcquisitionPushEntirePackage;
            this.packageAcquisitionUploadAndApplyDelta = packageAcquisitionUploadAndApplyDelta;
        }

        public async Task<IVersionedPackage?> Execute(IPackageFeedWithLocalCache packageFeed,
            StoredPackage packageToPush,
            IEnumerable<FoundPackage> existingRemotePackages,
            IPackageAcquisitionService execs,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Picks a pair of packages. The local copy is the basis the delta is computed from,
            // and the remote copy's path tells the target which file to patch.
            var (localPackageForDelta, remotePackageForDelta) = await packageAcquisitionGetLocalAndRemotePackagesForDeltas.Execute(packageFeed, existingRemotePackages, taskLog, cancellationToken);
            if (localPackageForDelta is null)
            {
                taskLog.Verbose($"Found no locally cached versions of {packageToPush.PackageId} so we can't perform a delta upload, entire package will be uploaded.");
                return await packageAcquisitionPushEntirePackage.Execute(packageToPush, execs, taskLog, cancellationToken);
            }

            // remotePackageForDelta is dereferenced here, so a non-null local package is expected
            // to come with its remote partner.
            var packageDeltaResponse = await packageAcquisitionUploadAndApplyDelta.Execute(packageToPush,
                localPackageForDelta,
                remotePackageForDelta.RemotePath,
                execs,
                taskLog,
                cancellationToken);

            // Null covers a failed signature or delta build, a delta too close to the full size,
            // or a failed apply on the target.
            if (packageDeltaResponse is null)
                return await packageAcquisitionPushEntirePackage.Execute(packageToPush, execs, taskLog, cancellationToken);

            // The hash of the package rebuilt on the target must equal the expected hash, compared
            // ignoring case, so "ABCD…" matches "abcd…". Only then is the staged package built,
            // using the pushed package's id and version and the path the target reported.
            if (packageDeltaResponse.Hash.Equals(packageToPush.Hash, StringComparison.OrdinalIgnoreCase))
            {
                var stagedPackage = new ExecutionsV2.Model.Planning.StagedPackage(packageToPush.PackageId,
                    packageToPush.Version,
                    packageDeltaResponse.FullPathOnRemoteMachine);
                taskLog.Info($"Delta for package {stagedPackage.PackageId} v{stagedPackage.Version} successfully uploaded and applied.");
                return stagedPackage;
            }

            // A mismatch means the patched file is not the expected package, so both hashes are
            // logged and the whole package is sent instead.
            taskLog.Verbose($"Applying delta created from {localPackageForDelta.FullPath} failed, entire package will be uploaded.");
            taskLog.Verbose($"Expected hash: {packageToPush.Hash} Actual hash: {packageDeltaResponse.Hash}");

            return await packageAcquisitionPushEntirePackage.Execute(packageToPush, execs, taskLog, cancellationToken);
        }
    }
}
