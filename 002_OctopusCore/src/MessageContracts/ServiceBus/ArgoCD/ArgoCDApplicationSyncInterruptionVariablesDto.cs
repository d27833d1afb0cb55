namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// The updated application sources an Argo CD application sync interruption waits on, and how long
/// it waits (null when no timeout is set).
/// </summary>
public record ArgoCDApplicationSyncInterruptionVariablesDto(IReadOnlyList<ArgoCDApplicationSyncInterruptionApplicationSourceDto> ApplicationSources, int? TimeoutSeconds);
