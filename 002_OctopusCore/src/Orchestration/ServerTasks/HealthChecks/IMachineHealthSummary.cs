/*
 * Reports one machine's health-check result: its id, machine status, free-text details and whether
 * it causes the health check to fail.
 */
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Model.Machines;

namespace Octopus.Core.Orchestration.ServerTasks.HealthChecks;

public interface IMachineHealthSummary
{
    MachineId MachineId { get; }
    MachineStatus State { get; }
    bool CausesHealthCheckToFail { get; }
    string Details { get; }
}
