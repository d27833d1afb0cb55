namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The repository is read with a Git credential stored in the space, by its id.
/// </summary>
public record ReferenceGitRepositoryAccessCredentialDto(string GitCredentialId) : GitRepositoryAccessCredentialDto;
