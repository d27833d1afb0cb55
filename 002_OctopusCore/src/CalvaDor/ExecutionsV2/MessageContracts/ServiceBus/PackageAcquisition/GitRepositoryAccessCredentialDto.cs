namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// How a Git repository is read; each kind of credential has its own record deriving from this one.
/// </summary>
public abstract record GitRepositoryAccessCredentialDto;
