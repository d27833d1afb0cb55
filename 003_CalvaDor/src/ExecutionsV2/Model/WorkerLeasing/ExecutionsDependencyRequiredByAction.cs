/*
 * Read-only description of what one action needs after leasing. It records the dependency's
 * reference and identity, whether to download it on deployment targets, whether the server needs
 * it, the raw-scripting flag, and the machines that need it. The constructor fixes every value,
 * and ActionId is read through the reference.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    public abstract class ExecutionsDependencyRequiredByAction(ActionPackageReferenceName actionPackageReference,  ExecutionsDependencyIdentity identifier, bool downloadOnDeploymentTarget, bool isRequiredOnServer, bool isRawScripting, IEnumerable<MachineRequiringPackage> requiredOnMachines)
    {
        public ActionPackageReferenceName ActionPackageReference { get; } = actionPackageReference;

        public string ActionId => ActionPackageReference.ActionId;
        
        public ExecutionsDependencyIdentity Identifier { get; } = identifier;

        public bool DownloadOnDeploymentTarget { get; } = downloadOnDeploymentTarget; 

        public bool IsRawScripting { get; } = isRawScripting;

        public bool IsRequiredOnServer { get; } = isRequiredOnServer;

        public IEnumerable<MachineRequiringPackage> RequiredOnMachines { get; } = requiredOnMachines;
    }
}
