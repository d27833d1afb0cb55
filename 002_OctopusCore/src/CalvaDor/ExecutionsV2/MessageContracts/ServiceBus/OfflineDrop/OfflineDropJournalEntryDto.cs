namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

/// <summary>
/// One entry of an offline drop target's journal: the deployment it records, where it was for
/// (environment, tenant, project), the package it dropped, its retention policy set, when it was
/// installed and where it was dropped.
/// </summary>
public record OfflineDropJournalEntryDto(
    string Id,
    string EnvironmentId,
    string TenantId,
    string ProjectId,
    string PackageId,
    string PackageVersion,
    string RetentionPolicySet,
    DateTime InstalledOn,
    string DroppedTo);
