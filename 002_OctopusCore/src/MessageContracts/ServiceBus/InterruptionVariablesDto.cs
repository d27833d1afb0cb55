using CalvaDor.MessageContracts.Features.Teams;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// The manual intervention step's variables, evaluated on the executions side: the teams that
/// may answer, whether other deployments are blocked meanwhile, and the instructions shown.
/// </summary>
public record InterruptionVariablesDto(IReadOnlyList<TeamId> ResponsibleTeamIds, bool BlockConcurrentDeployments, string Instructions);
