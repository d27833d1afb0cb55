/*
 * Result of one package-destination step, carrying the outcome, the server flag and at most one of
 * a machine entry or a worker entry.
 */
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing
{
    public record ExecutionsMachineRequiringPackageExecutionResult(
        ExecutionOutcome ExecutionOutcome,
        bool IsRequiredOnServer,
        MachineRequiringPackage? MachineRequiringPackage = null,
        MachineRequiringPackage? WorkerRequiringPackage = null);
}
