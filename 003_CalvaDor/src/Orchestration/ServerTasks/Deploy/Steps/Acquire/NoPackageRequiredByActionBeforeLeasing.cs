/*
 * Records an action's package reference, with its raw-scripting flag, for a package that needs no
 * acquisition before worker leasing. The base gets an empty machine list, and the package identity
 * is kept in Identifier.
 */
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class NoPackageRequiredByActionBeforeLeasing : DependencyRequiredByActionBeforeLeasing
{
    // Nothing is acquired for it, so no machine needs the package.
    public NoPackageRequiredByActionBeforeLeasing(ActionPackageReferenceName actionPackageReference, PackageIdentity identifier, bool isRawScripting)
        : base(actionPackageReference, isRawScripting, [])
    {
        Identifier = identifier;
    }

    public PackageIdentity Identifier { get; }
}
