namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;

/// <summary>
/// An artifact a script asked to collect: its name, its path on the machine and its length in bytes.
/// </summary>
public record CollectedArtifactDto(string Name, string Path, long Length);
