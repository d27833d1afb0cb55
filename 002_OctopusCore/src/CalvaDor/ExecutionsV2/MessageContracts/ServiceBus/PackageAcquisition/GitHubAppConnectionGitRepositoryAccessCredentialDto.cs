namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The repository is read through a GitHub App connection, by its id.
/// </summary>
public record GitHubAppConnectionGitRepositoryAccessCredentialDto(string GitHubAppConnectionId) : GitRepositoryAccessCredentialDto;
