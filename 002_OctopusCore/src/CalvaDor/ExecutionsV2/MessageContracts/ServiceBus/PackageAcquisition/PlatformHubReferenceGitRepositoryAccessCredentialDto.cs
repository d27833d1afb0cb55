namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The repository is read with a Git credential stored in Platform Hub, by its id.
/// </summary>
public record PlatformHubReferenceGitRepositoryAccessCredentialDto(string GitCredentialId) : GitRepositoryAccessCredentialDto;
