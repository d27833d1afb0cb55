namespace Octopus.Core.MessageContracts.ServiceBus.ArgoCD;

/// <summary>
/// One source of an Argo CD application that was updated, with the commit the application is
/// expected to reach.
/// </summary>
public record ArgoCDApplicationSyncInterruptionApplicationSourceDto(string GatewayId, string ApplicationId, int Index, string CommitSha);
