/*
 * Converts an executions Git resource identity into the core GitResourceIdentity, carrying the
 * repository URI, commit, glob paths and mapped credentials. Null input returns null.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsGitResourceIdentityToGitResourceIdentity
    {
        [return: NotNullIfNotNull(nameof(executionsGitResourceIdentity))]
        public static GitResourceIdentity? Map(ExecutionsGitResourceIdentity? executionsGitResourceIdentity)
        {
            if (executionsGitResourceIdentity is null)
                return null;
            
            // Credentials go through the credential mapper, which throws for unsupported kinds, so
            // such an identity fails to map at all.
            var credentials = MapFromExecutionsGitRepositoryAccessCredentialToGitRepositoryAccessCredential.Map(executionsGitResourceIdentity.Credentials);
            
            return new GitResourceIdentity(
                executionsGitResourceIdentity.RepositoryUri,
                executionsGitResourceIdentity.Commit,
                executionsGitResourceIdentity.GlobPaths,
                credentials
            );
        }
    }
}
