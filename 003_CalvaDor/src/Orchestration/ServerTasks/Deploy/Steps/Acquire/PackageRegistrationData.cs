/*
 * Pairs a staged package with the id of the machine it was staged for; both values are fixed at
 * construction.
 */
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class PackageRegistrationData
{
    public PackageRegistrationData(StagedPackage stagedPackage, string machineId)
    {
        StagedPackage = stagedPackage;
        MachineId = machineId;
    }

    public StagedPackage StagedPackage { get; }
    public string MachineId { get; }
}
