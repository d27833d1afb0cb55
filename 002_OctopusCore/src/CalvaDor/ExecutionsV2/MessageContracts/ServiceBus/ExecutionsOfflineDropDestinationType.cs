namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

/// <summary>
/// Where an offline drop writes its bundle.
/// </summary>
public enum ExecutionsOfflineDropDestinationType
{
    FileSystem,
    Artifact,
    NetworkShare,
    Folder,
    File,
    ClusterManyToManyCache
}
