/*
 * Lists the branches of a remote Git repository without cloning it. The settings' credentials are
 * converted into a read credential for the repository URL. LibGit2Sharp then enumerates the
 * remote's references, and only the branch heads become GitBranch values.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Model.Projects;
using Octopus.Git.Credentials;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories
{
    public class RemoteGitRepository : IRemoteGitRepository
    {
        readonly IGitRepositoryCredentialConverter repositoryCredentialConverter;

        public RemoteGitRepository(IGitRepositoryCredentialConverter repositoryCredentialConverter)
        {
            this.repositoryCredentialConverter = repositoryCredentialConverter;
        }

        public async Task<GitBranch[]> GetBranches(GitPersistenceSettings settings, CancellationToken cancellationToken)
        {
            var credential = await repositoryCredentialConverter.Convert(settings.Credentials).GetReadCredential(new Uri(settings.Url), cancellationToken);

            // Only references the remote reports as branch heads are kept, so tags and other refs
            // are dropped.
            return Repository.ListRemoteReferences(settings.Url, credential.ToLibGit2SharpCredentialHandler())
                .ToArray()
                .Where(r => r.IsLocalBranch)
                .Select(r => r.CanonicalName.ToGitBranch())
                .ToArray();
        }
    }
}
