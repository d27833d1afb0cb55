using Octopus.Data.Model.Cloning;

namespace CalvaDor.ExecutionsV2.Model.PackageAcquisition;

/// <summary>
/// Where a package must be acquired: a known machine (MachineRequiringPackage), or a worker still
/// to be leased for a target (ExecutionsWorkerLeaseRequestForMachineRequiringPackage). Callers tell
/// the two apart by their type.
/// </summary>
public interface IMachineRequiringPackage : IDeepCloneable<IMachineRequiringPackage>
{
}
