using Octopus.Data.Model;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// The repository is read with a username and password (or token).
/// </summary>
public record UsernamePasswordGitRepositoryAccessCredentialDto(string Username, SensitiveString Password) : GitRepositoryAccessCredentialDto;
