/*
 * Reverses the commit DTO mapper: a GitCommit becomes a GitCommitDto carrying the same value, and
 * a null commit maps to null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitCommitToGitCommitDto
    {
        [return: NotNullIfNotNull(nameof(gitCommit))]
        public static GitCommitDto? Map(GitCommit? gitCommit)
        {
            if (gitCommit == null)
                return null;

            return new GitCommitDto(gitCommit.Value);
        }
    }
}
