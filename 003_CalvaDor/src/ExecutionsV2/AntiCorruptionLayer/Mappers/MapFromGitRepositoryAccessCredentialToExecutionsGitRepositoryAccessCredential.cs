/*
 * Converts a Core git repository access credential into the ExecutionsV2 worker-leasing credential
 * types, building each target directly from the source's fields rather than through per-type
 * mappers.
 */
using System;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromGitRepositoryAccessCredentialToExecutionsGitRepositoryAccessCredential
    {
        public static ExecutionsGitRepositoryAccessCredential Map(GitRepositoryAccessCredential credential)
        {
            // The anonymous kind carries no data, username-password passes both values, the two
            // reference kinds pass their GitCredentialId, and the GitHub kind passes its typed
            // connection id. Other subtypes throw NotSupportedException. There is no null check,
            // so a null credential reaches the default arm, where GetType throws
            // NullReferenceException.
            return credential switch
            {
                AnonymousGitRepositoryAccessCredential => new ExecutionsAnonymousGitRepositoryAccessCredential(),
                UsernamePasswordGitRepositoryAccessCredential c => new ExecutionsUsernamePasswordGitRepositoryAccessCredential(c.Username, c.Password),
                ReferenceGitRepositoryAccessCredential r => new ExecutionsReferenceGitRepositoryAccessCredential(r.GitCredentialId),
                PlatformHubReferenceGitRepositoryAccessCredential p => new ExecutionsPlatformHubReferenceGitRepositoryAccessCredential(p.GitCredentialId),
                GitHubAppConnectionGitRepositoryAccessCredential g => new ExecutionsGitHubAppConnectionGitRepositoryAccessCredential(g.GitHubAppConnectionId),
                _ => throw new NotSupportedException($"Unsupported GitRepositoryAccessCredential type: {credential.GetType().Name}")
            };
        }
    }
}
