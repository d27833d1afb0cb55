/*
 * Acquisition task for a package that is not staged on any machine. Acquire only logs this,
 * fetches the package's additional variables from the downloader and appends a NoWherePackage
 * entry to the caller's list, with one variable record per action package reference. The
 * registration and artifact-update methods complete at once without doing anything. No dependency
 * is reported, so the task imposes none.
 */
using System.Diagnostics;
using Octopus.Core;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class AcquireNoWherePackageTask : IAcquisitionTask
    {
        readonly ICollection<ActionPackageReferenceName> actionPackageReferences;
        readonly IDeploymentPackageDownloader deploymentPackageDownloader;
        readonly PackageIdentity packageIdentity;

        public AcquireNoWherePackageTask(PackageIdentity packageIdentity, 
            ICollection<ActionPackageReferenceName> actionPackageReferences,
            IDeploymentPackageDownloader deploymentPackageDownloader)
        {
            this.actionPackageReferences = actionPackageReferences;
            this.deploymentPackageDownloader = deploymentPackageDownloader;
            this.packageIdentity = packageIdentity;
        }

        public async Task<IVersionedPackage> Acquire(
            List<AcquiredArtifactMapPackageData> acquiredArtifactMapPackageData,
            ITaskLog stepTaskLog, ITaskLog deploymentTargetTaskLog, CancellationToken cancellationToken)
        {
            using var activity = ExecutionsActivitySources.Packages.StartActivity("AcquireNoWherePackageTask.Acquire", ActivityKind.Internal);
            
            // Goes to the step log, not the target log, since no machine is involved.
            stepTaskLog.Verbose($"Package {packageIdentity} does not need to be acquired");

            // Fetched once; the same variables object is shared by every reference record below.
            var packageVariables = await deploymentPackageDownloader.AdditionalVariables(packageIdentity, deploymentTargetTaskLog, cancellationToken);
            var versionedPackage = new NoWherePackage(packageIdentity.Id, packageIdentity.Version);

            // The entry is added to the caller's list even when there are no references, in which
            // case it carries no variable data; two references give two records sharing
            // packageVariables.
            var acquiredArtifactMapPackageDataItem = new AcquiredArtifactMapPackageData(versionedPackage);
            acquiredArtifactMapPackageData.Add(acquiredArtifactMapPackageDataItem);
            foreach (var reference in actionPackageReferences)
            {
                acquiredArtifactMapPackageDataItem.AcquiredArtifactMapPackageVariableData.Add(new AcquiredArtifactMapPackageVariableData(reference, packageVariables));
            }

            return versionedPackage;
        }

        /// <summary>
        /// Null means this task requires no dependency to be acquired first.
        /// </summary>
        public DependencyIdentity? DetermineDependencyRequiredByPackageAcquisitionTask() => null;

        public Task RegisterPackageAfterStagingFrozen(
            ITaskLog deploymentTargetTaskLog,
            AcquiredArtifactMap acquiredArtifactMap,
            IVersionedPackage versionedPackage,
            CancellationToken cancellationToken)
        {
            // Nothing to do because we don't register NoWherePackages to anywhere.
            return Task.CompletedTask;
        }

        public Task RegisterPackageAfterStaging(ITaskLog deploymentTargetTaskLog, List<PackageRegistrationData> packageRegistrationData, IVersionedPackage versionedPackage, CancellationToken cancellationToken)
        {
            // Nothing to do because we don't register NoWherePackages to anywhere.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to update because Acquire already wrote the variable data into the caller's
        /// list.
        /// </summary>
        public Task UpdateAcquiredArtifactAfterRegistrationFrozen(
            IVersionedPackage versionedPackage,
            ITaskLog deploymentTargetTaskLog,
            AcquiredArtifactMap acquiredArtifactMap,
            CancellationToken cancellationToken,
            CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId? executionId)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Completes at once, as the frozen variant does, for the same reason.
        /// </summary>
        public Task UpdateAcquiredArtifactAfterRegistration(
            IVersionedPackage versionedPackage,
            ITaskLog deploymentTargetTaskLog,
            List<PackageArtifactSetData> packageArtifactSetData,
            CancellationToken cancellationToken,
            CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId? executionId)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes exactly the constructor's three arguments.
        /// </summary>
        public delegate AcquireNoWherePackageTask Factory(PackageIdentity packageIdentity,
            ICollection<ActionPackageReferenceName> actionPackageReferences,
            IDeploymentPackageDownloader deploymentPackageDownloader);
    }
}
