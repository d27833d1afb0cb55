/*
 * Stages one package on one deployment target while holding a machine-wide lock keyed by machine
 * id, package id and version, so two deployments moving the same package to the same machine wait
 * on each other. Acquire creates a worker for the machine and takes the lock. It turns off
 * on-target download when raw scripting is in use, asks the worker to stage the package, and
 * records the staged result in the shared map once per action id. A transient failure on a machine
 * that the machine service says can be skipped is rethrown as TransientMachineException; any other
 * failure propagates unchanged.
 */
using System;
using Nevermore.Transient;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker;
using Octopus.Worker.Packages;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class AcquireMachinePackageTask : IAcquisitionTask
    {
        readonly PackageIdentifier packageIdentifier;
        readonly Machine machine;
        readonly Project project;
        readonly IDeploymentPackageDownloader deploymentPackageDownloader;
        /// <summary>
        /// Used only in the catch block of Acquire to decide whether a failure counts as transient;
        /// it is created here rather than passed in.
        /// </summary>
        readonly ITransientErrorDetectionStrategy transientErrorDetector = new WorkerTransientErrorDetectionStrategy();
        /// <summary>
        /// Not readonly because Acquire clears it for raw scripting. The wait message is built
        /// before that change, while ToString reads the value as it stands afterwards.
        /// </summary>
        bool downloadOnDeploymentTarget;
        readonly bool deltaCompressionEnabled;
        readonly bool isRawScriping;
        /// <summary>
        /// Step ids that share this package on this machine; each one gets its own entry in the
        /// acquired package map, pointing at the same staged package.
        /// </summary>
        readonly string[] actionIds;
        readonly PackageAcquisitionContext packageAcquisitionContext;
        readonly IWorkerFactory workerFactory;
        readonly IMachineService machineService;
        readonly IMachineWideMutex machineWideMutex;

        public AcquireMachinePackageTask(PackageIdentifier packageIdentifier, Machine machine, Project project, IDeploymentPackageDownloader deploymentPackageDownloader, bool downloadOnDeploymentTarget,
            bool deltaCompressionEnabled, bool isRawScriping, string[] actionIds, PackageAcquisitionContext packageAcquisitionContext, IWorkerFactory workerFactory,
            IMachineService machineService, IMachineWideMutex machineWideMutex)
        {
            this.packageIdentifier = packageIdentifier;
            this.machine = machine;
            this.project = project;
            this.deploymentPackageDownloader = deploymentPackageDownloader;
            this.downloadOnDeploymentTarget = downloadOnDeploymentTarget;
            this.deltaCompressionEnabled = deltaCompressionEnabled;
            this.isRawScriping = isRawScriping;
            this.actionIds = actionIds;
            this.packageAcquisitionContext = packageAcquisitionContext;
            this.workerFactory = workerFactory;
            this.machineService = machineService;
            this.machineWideMutex = machineWideMutex;
        }

        public PackageIdentifier PackageIdentifier
        {
            get { return packageIdentifier; }
        }

        public Machine Machine
        {
            get { return machine; }
        }

        /// <summary>
        /// The worker is created before the try block, so an exception from CreateWorker is never
        /// checked for being transient and is never wrapped.
        /// </summary>
        public void Acquire(AcquiredPackageMap acquiredPackageMap, ITaskContext taskContext, LogContext logContext)
        {
            var worker = workerFactory.CreateWorker(machine);

            try
            {
                // For machine Machines-1 and package Acme.Web version 1.0.0 the key is
                // 'Machines-1:Acme.Web:1.0.0', so only tasks for that exact machine, package and
                // version contend. The wait message is computed now, before the raw scripting
                // check below.
                using (machineWideMutex.Acquire(
                    $"{machine.Id}:{packageIdentifier.PackageId}:{packageIdentifier.Version}",
                    GetWaitMessage(),
                    taskContext.CancellationToken))
                {
                    // Raw scripting cannot fetch the package on the target, so the flag is cleared
                    // and the server transfers the package instead; the cleared value stays on
                    // this instance for later calls.
                    if (isRawScriping && downloadOnDeploymentTarget)
                    {
                        Log.Octopus().Info($"Package {packageIdentifier} was selected to download on the deployment target but this is not possible with raw scripting so it will be transferred from the server");
                        downloadOnDeploymentTarget = false;
                    }

                    StagedPackage package = worker.StagePackage(packageIdentifier, deploymentPackageDownloader, deltaCompressionEnabled, downloadOnDeploymentTarget, isRawScriping, packageAcquisitionContext);

                    // An empty actionIds array still stages the package but records nothing in the
                    // map.
                    foreach (string stepId in actionIds)
                    {
                        acquiredPackageMap.Set(stepId, machine.Id, package);
                    }
                }
            }
            catch (Exception ex)
            {
                // Both conditions must hold for wrapping; a transient error on a machine that
                // cannot be skipped, or any non-transient error, is rethrown with its original
                // stack.
                if (transientErrorDetector.IsTransient(ex) && machineService.CanMachineBeSkippedDuringDeployment(machine, project))
                {
                    // We throw the TransientMachineException so that upstream handling can disable the machine from this current deployment
                    // Note: After we have disabled the machine from further communication, any upstream transient error handling can kick in
                    throw new TransientMachineException(machine, ex);
                }

                // Throw any unhandled exceptions to be bubbled up to caller
                throw;
            }
        }

        /// <summary>
        /// Text shown while waiting for the lock. For an upload to machine web01 it reads 'Another
        /// deployment is currently uploading package &lt;package&gt; to web01.', and for on-target
        /// download 'downloading ... on web01.'
        /// </summary>
        string GetWaitMessage()
        {
            var upOrDown = downloadOnDeploymentTarget ? "downloading" : "uploading";
            var toOnOrFrom = downloadOnDeploymentTarget ? "on" : "to";

            return string.Format("Another deployment is currently {0} package {1} {2} {3}.", upOrDown, packageIdentifier, toOnOrFrom, machine.Name);
        }
        
        /// <summary>
        /// Short label such as 'Upload Acme.Web.1.0.0 to web01', joining package id and version
        /// with a dot; it says Upload once Acquire has cleared the on-target download flag.
        /// </summary>
        public override string ToString()
        {
            var upOrDown = downloadOnDeploymentTarget ? "Download" : "Upload";
            var toOnOrFrom = downloadOnDeploymentTarget ? "on" : "to";

            return $"{upOrDown} {packageIdentifier.PackageId}.{packageIdentifier.Version} {toOnOrFrom} {machine.Name}";
        }
    }
}
