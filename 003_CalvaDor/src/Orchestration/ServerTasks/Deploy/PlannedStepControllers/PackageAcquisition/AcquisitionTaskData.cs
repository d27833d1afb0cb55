/*
 * Holds three result lists, each created empty. The properties are get-only, but callers add to
 * the lists themselves, and ApplyAcquisitionTaskData later reads them.
 */
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition;

public class AcquisitionTaskData
{
    public List<AcquiredArtifactMapPackageData> AcquiredArtifactMapPackageData { get; } = new();
    public List<PackageRegistrationData> PackageRegistrationData { get; } = new();
    public List<PackageArtifactSetData> PackageArtifactSetData { get; } = new();
}
