/*
 * Post-leasing record for a git resource. The download-on-target and raw-scripting flags are
 * always false, so only the server flag and the machine list vary.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class GitResourceRequiredByAction : DependencyRequiredByAction
{
    public GitResourceRequiredByAction(ActionPackageReferenceName actionPackageReference,
                           GitResourceIdentity identifier,
                           bool isRequiredOnServer,
                           IEnumerable<MachineRequiringPackage> requiredOnMachines)
        : base(actionPackageReference, identifier, false, isRequiredOnServer, false, requiredOnMachines) { }
}
