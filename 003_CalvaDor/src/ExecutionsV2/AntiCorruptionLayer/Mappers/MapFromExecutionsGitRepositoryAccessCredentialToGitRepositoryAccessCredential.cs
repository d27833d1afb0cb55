/*
 * Translates the executions-side Git credential types into the core GitRepositoryAccessCredential
 * types, with one arm per credential kind. The Git resource identity mapper relies on it to build
 * a core credential.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsGitRepositoryAccessCredentialToGitRepositoryAccessCredential
    {
        public static GitRepositoryAccessCredential Map(ExecutionsGitRepositoryAccessCredential executionsCredential)
        {
            // Anonymous credentials carry no data. Username/password copies both values, the two
            // reference kinds copy GitCredentialId, and the GitHub App kind copies its connection
            // id. Any unlisted subtype throws NotSupportedException naming the type, so a new
            // credential kind needs its own arm here.
            return executionsCredential switch
            {
                ExecutionsAnonymousGitRepositoryAccessCredential => new AnonymousGitRepositoryAccessCredential(),
                ExecutionsUsernamePasswordGitRepositoryAccessCredential c => new UsernamePasswordGitRepositoryAccessCredential(c.Username, c.Password),
                ExecutionsReferenceGitRepositoryAccessCredential c => new ReferenceGitRepositoryAccessCredential(c.GitCredentialId),
                ExecutionsPlatformHubReferenceGitRepositoryAccessCredential c => new PlatformHubReferenceGitRepositoryAccessCredential(c.GitCredentialId),
                ExecutionsGitHubAppConnectionGitRepositoryAccessCredential c => new GitHubAppConnectionGitRepositoryAccessCredential(c.GitHubAppConnectionId),
                _ => throw new NotSupportedException("Unsupported ExecutionsGitRepositoryAccessCredential type: " + executionsCredential.GetType().Name)
            };
        }
    }
}
