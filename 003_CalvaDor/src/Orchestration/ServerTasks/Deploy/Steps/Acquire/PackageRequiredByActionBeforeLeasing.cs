/*
 * Describes a package that an action needs before leasing. To the base dependency data it adds the
 * package identity and a flag saying whether the package might be downloaded to machines. The
 * action reference, the raw-scripting flag and the machines that need the package go to the base
 * class.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class PackageRequiredByActionBeforeLeasing : DependencyRequiredByActionBeforeLeasing
{
    public PackageRequiredByActionBeforeLeasing(ActionPackageReferenceName actionPackageReference,
        PackageIdentity packageIdentity,
        bool mightDownloadToMachines,
        bool isRawScripting,
        IEnumerable<IMachineRequiringPackage> requiredOnMachines)
        : base(actionPackageReference, isRawScripting, requiredOnMachines)
    {
        PackageIdentity = packageIdentity;
        MightDownloadToMachines = mightDownloadToMachines;
    }

    public PackageIdentity PackageIdentity { get; }
    public bool MightDownloadToMachines { get; }
}
