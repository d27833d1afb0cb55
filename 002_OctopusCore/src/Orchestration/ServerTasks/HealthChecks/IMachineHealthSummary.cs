using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Orchestration.ServerTasks.HealthChecks;

public interface IMachineHealthSummary
{
    MachineId MachineId { get; }
    MachineStatus State { get; }
    bool CausesHealthCheckToFail { get; }
    string Details { get; }
}
