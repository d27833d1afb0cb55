/*
 * Converts a git commit DTO into a GitCommit carrying the same value; null passes through as null,
 * as the NotNullIfNotNull return attribute states.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitCommitDtoToGitCommit
    {
        [return: NotNullIfNotNull(nameof(dto))]
        public static GitCommit? Map(GitCommitDto? dto)
        {
            if (dto == null)
                return null;

            return new GitCommit(dto.Value);
        }
    }
}
