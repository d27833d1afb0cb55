/*
 * Records that an action needs a Git resource before leasing, together with the machines that need
 * it, and exposes the resource identity.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class GitResourceRequiredByActionBeforeLeasing : DependencyRequiredByActionBeforeLeasing
{
    public GitResourceRequiredByActionBeforeLeasing(ActionPackageReferenceName actionPackageReference, GitResourceIdentity gitResourceIdentity,
        IEnumerable<IMachineRequiringPackage> requiredOnMachines)
        : base(actionPackageReference, false, requiredOnMachines)
    {
        Identifier = gitResourceIdentity;
    }
    
    public GitResourceIdentity Identifier { get; }
}
