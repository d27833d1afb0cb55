/*
 * Post-leasing record for a feed package. It adds no members and passes every field straight to
 * the base record.
 */
using System.Collections.Generic;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    /// <summary>
    /// This type is also used for no-package dependencies. In that case both flags are false and
    /// the machine list is empty.
    /// </summary>
    public class PackageRequiredByAction : DependencyRequiredByAction
    {
        public PackageRequiredByAction(ActionPackageReferenceName actionPackageReference,
                               PackageIdentity identifier,
                               bool downloadOnDeploymentTarget,
                               bool isRequiredOnServer,
                               bool isRawScripting,
                               IEnumerable<MachineRequiringPackage> requiredOnMachines)
            : base(actionPackageReference, identifier, downloadOnDeploymentTarget, isRequiredOnServer, isRawScripting, requiredOnMachines) { }
    }
}
