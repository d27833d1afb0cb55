using System.Collections.Generic;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    // This class is an implementation of the more general ExecutionsDependencyRequiredByAction. It's used to transport
    // a package dependency combined with the information required to select a worker for acquisition of that package.
    public class ExecutionsPackageRequiredByAction : ExecutionsDependencyRequiredByAction
    {
        /// <summary>
        /// Adds nothing to the base; it gives package dependencies their own type while passing the
        /// download, server and raw-scripting flags and target machines through unchanged.
        /// </summary>
        public ExecutionsPackageRequiredByAction(
            ActionPackageReferenceName actionPackageReference,
            ExecutionsPackageIdentity identifier,
            bool downloadOnDeploymentTarget,
            bool isRequiredOnServer,
            bool isRawScripting,
            IEnumerable<MachineRequiringPackage> requiredOnMachines)
            : base(actionPackageReference, identifier, downloadOnDeploymentTarget, isRequiredOnServer, isRawScripting, requiredOnMachines)
        {
        }
    }
}
