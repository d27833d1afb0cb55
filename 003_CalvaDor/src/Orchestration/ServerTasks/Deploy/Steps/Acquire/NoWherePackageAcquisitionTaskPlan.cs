/*
 * An acquisition plan for a package that no machine acquires. It holds only the base plan's data
 * and gives text forms of it for the log.
 */
using System.Linq;
using Octopus.Core.Packages;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Equatable;
using CalvaDor.ExecutionsV2.Model.Planning;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

[GenerateIDeepCloneable]
[GenerateIEquatable]
public partial class NoWherePackageAcquisitionTaskPlan : AcquisitionTaskPlan
{
    public NoWherePackageAcquisitionTaskPlan(PackageIdentity dependencyIdentity,
        ActionPackageReferenceName[] actionPackagesReferences,
        bool forcePackageDownload) : base(dependencyIdentity, actionPackagesReferences, forcePackageDownload)
    {
    }

    /// <summary>
    /// For MyApp version 1.2.0 this gives "No Acquisition of MyApp.1.2.0". Describe uses a
    /// lower-case "acquisition" and appends the referenced action ids, joined with "and".
    /// </summary>
    public override string ToString() => $"No Acquisition of {DependencyIdentity.Id}.{DependencyIdentity.Version}";

    public override string Describe() =>
        $"No acquisition of {DependencyIdentity.Id}.{DependencyIdentity.Version} required for actions {ActionPackagesReferences.Select(x => x.ActionId).ReadableJoin("and")}";
}
