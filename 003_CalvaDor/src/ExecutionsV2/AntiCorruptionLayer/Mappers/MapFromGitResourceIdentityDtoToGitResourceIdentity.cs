/*
 * Rebuilds a GitResourceIdentity from its DTO. The commit and credentials each go through their
 * own DTO mapper, while the repository URI and glob paths are passed through unchanged.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGitResourceIdentityDtoToGitResourceIdentity
{
    [return: NotNullIfNotNull(nameof(dto))]
    public static GitResourceIdentity? Map(GitResourceIdentityDto? dto)
    {
        // A null DTO gives null, as the NotNullIfNotNull contract promises. A non-null DTO always
        // gives a new identity.
        if (dto is null)
        {
            return null;
        }

        var commit = MapFromGitCommitDtoToGitCommit.Map(dto.Commit);
        var credentials = MapFromGitRepositoryAccessCredentialDtoToGitRepositoryAccessCredential.Map(dto.Credentials);

        return new GitResourceIdentity(dto.RepositoryUri, commit, dto.GlobPaths, credentials);
    }
}
