namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The repository is read without credentials.
/// </summary>
public record AnonymousGitRepositoryAccessCredentialDto : GitRepositoryAccessCredentialDto;
