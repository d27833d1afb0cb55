/*
 * Turns an acquisition plan into a runnable acquisition task by matching the plan's runtime type
 * against three injected factory delegates. Server plans pass their identity and references along
 * with the caller's downloader and git resource creator. Machine plans pass their target,
 * connectivity, download, compression, cache and context settings. Nowhere plans are accepted only
 * when their identity is a PackageIdentity. Any other plan type, or a nowhere plan with another
 * identity type, raises ArgumentException naming the actual type and the plan parameter.
 */
using System;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class AcquisitionTaskFactory : IAcquisitionTaskFactory
    {
        /// <summary>
        /// Each delegate builds one concrete task type. The switch below picks exactly one of them
        /// per plan.
        /// </summary>
        readonly AcquireServerPackageTask.Factory acquireServerPackageTaskFactory;
        readonly AcquireMachinePackageTask.Factory acquireMachinePackageTaskFactory;
        readonly AcquireNoWherePackageTask.Factory acquireNoWherePackageTaskFactory;

        public AcquisitionTaskFactory(
            AcquireServerPackageTask.Factory acquireServerPackageTaskFactory,
            AcquireMachinePackageTask.Factory acquireMachinePackageTaskFactory,
            AcquireNoWherePackageTask.Factory acquireNoWherePackageTaskFactory)
        {
            this.acquireServerPackageTaskFactory = acquireServerPackageTaskFactory;
            this.acquireMachinePackageTaskFactory = acquireMachinePackageTaskFactory;
            this.acquireNoWherePackageTaskFactory = acquireNoWherePackageTaskFactory;
        }

        /// <summary>
        /// The git resource creator reaches only the server arm. The machine and nowhere factories
        /// never receive it.
        /// </summary>
        public IAcquisitionTask CreateFromPlan(AcquisitionTaskPlan plan, IDeploymentPackageDownloader packageDownloader, IGitResourcePackageCreator gitResourcePackageCreator)
        {
            // Arms are tried in order, and a plan matches by its runtime subclass. A null plan
            // matches only the discard arm, where plan.GetType() throws NullReferenceException
            // instead. A nowhere plan whose identity is not a PackageIdentity throws with a
            // message ending in (is '<type name>').
            return plan switch
            {
                ServerPackageAcquisitionTaskPlan serverPackagePlan => acquireServerPackageTaskFactory(serverPackagePlan.DependencyIdentity,
                                                                                                      serverPackagePlan.ActionPackagesReferences,
                                                                                                      packageDownloader,
                                                                                                      gitResourcePackageCreator),
                MachinePackageAcquisitionTaskPlan machinePackagePlan => acquireMachinePackageTaskFactory(machinePackagePlan.DependencyIdentity,
                                                                                                        machinePackagePlan.RequiredOnMachine,
                                                                                                        machinePackagePlan.ConnectivityPolicy,
                                                                                                        packageDownloader,
                                                                                                        machinePackagePlan.DownloadOnMachine,
                                                                                                        machinePackagePlan.CalamariOnDeploymentTarget,
                                                                                                        machinePackagePlan.DeltaCompressionOptions,
                                                                                                        machinePackagePlan.PackageCacheOptions,
                                                                                                        machinePackagePlan.ActionPackagesReferences,
                                                                                                        machinePackagePlan.Context),
                NoWherePackageAcquisitionTaskPlan noWherePackagePlan => plan.DependencyIdentity switch
                {
                    PackageIdentity packageIdentity => acquireNoWherePackageTaskFactory(packageIdentity, noWherePackagePlan.ActionPackagesReferences, packageDownloader),
                    _ => throw new ArgumentException("'Nowhere' acquisition task plan is not valid for the dependency identity type provided" + $" (is '{plan.DependencyIdentity.GetType().Name}')", nameof(plan))
                },
                _ => throw new ArgumentException("Acquisition task plan is not a recognised type" + $" (is '{plan.GetType().Name}')", nameof(plan))
            };
        }
    }
}
