/*
 * Converts a GitResourceIdentity into its message DTO. The commit and credentials are converted by
 * their DTO mappers, and the identity's Id, Version, repository URI and glob paths are copied
 * alongside them.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGitResourceIdentityToGitResourceIdentityDto
{
    [return: NotNullIfNotNull(nameof(gitResourceIdentity))]
    public static GitResourceIdentityDto? Map(GitResourceIdentity? gitResourceIdentity)
    {
        // A null identity gives a null DTO, so callers holding a non-null identity can rely on a
        // non-null result.
        if (gitResourceIdentity is null)
        {
            return null;
        }

        var commit = MapFromGitCommitToGitCommitDto.Map(gitResourceIdentity.Commit);
        var credentials = MapFromGitRepositoryAccessCredentialToGitRepositoryAccessCredentialDto.Map(gitResourceIdentity.Credentials);

        // Id and Version are written into the DTO here, but the DTO-to-identity mapper builds the
        // identity from the URI, commit, glob paths and credentials only.
        return new GitResourceIdentityDto(
            gitResourceIdentity.Id,
            gitResourceIdentity.Version,
            gitResourceIdentity.RepositoryUri,
            commit,
            gitResourceIdentity.GlobPaths,
            credentials);
    }
}
