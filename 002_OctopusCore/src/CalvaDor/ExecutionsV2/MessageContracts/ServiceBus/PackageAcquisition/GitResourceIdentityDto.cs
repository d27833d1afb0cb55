using Octopus.Versioning;

namespace CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

/// <summary>
/// Files of a Git repository at one commit: the repository, the commit, the glob paths that pick
/// the files and the credential used to read them (none for an anonymous read).
/// </summary>
public record GitResourceIdentityDto(
    string Id,
    IVersion Version,
    string RepositoryUri,
    GitCommitDto Commit,
    string[] GlobPaths,
    GitRepositoryAccessCredentialDto? Credentials) : DependencyIdentityDto(Id, Version);
