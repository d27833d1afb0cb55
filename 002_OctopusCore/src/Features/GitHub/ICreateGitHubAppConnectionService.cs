/*
 * Creates a GitHub App connection from a list of repository ids and an installation id, and
 * returns the new GitHubAppConnectionId.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;

namespace Octopus.Core.Features.GitHub
{
    public interface ICreateGitHubAppConnectionService<TGitHubAppConnection> where TGitHubAppConnection : GitHubAppConnection
    {
        /// <summary>
        /// The caller supplies connectionFactory, which builds the concrete TGitHubAppConnection
        /// from the three ids, so one implementation can serve any connection subtype.
        /// </summary>
        Task<GitHubAppConnectionId> CreateConnection(IReadOnlyList<string> repositoryIds, string installationId,
            Func<GitHubAppConnectionId, GitHubAppExternalConnectionId, GitHubAppInstallationId, TGitHubAppConnection> connectionFactory,
            CancellationToken cancellationToken);
    }
}
