using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    // Since leases need to be created before projects/deployments/handlers/etc. it's important for the dependency acquisition service to distinguish a 'failed to resolve a worker lease'
    // from 'did not block execution'.
    public record ExecutionsWorkersRequiringPackageExecutionResult(
        ExecutionOutcome ExecutionOutcome,
        MachineRequiringPackage? MachineRequiringPackage = null
    );
}
