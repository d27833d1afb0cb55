/*
 * Immutable result of one machine check: its id, status, whether it fails the health check, a
 * description and optional details.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks.HealthChecks;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

public record MachineHealthSummary(MachineId MachineId, MachineStatus State, bool CausesHealthCheckToFail, string Description, string? Details = null) : IMachineHealthSummary;
