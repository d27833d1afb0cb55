using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Projects;
using Octopus.Git;
using CalvaDor.MessageContracts.Git;
using Serilog;

namespace Octopus.Core.Features.Projects.Releases
{
    /// <summary>
    /// Determines whether a Git commit is reachable from a Git reference.
    /// </summary>
    /// <remarks>
    /// This check logs a warning when a Git commit is not reachable from a Git
    /// reference. In the future this behaviour will change to an error but we
    /// don't have a safe place to break backwards compatibility just yet.
    /// </remarks>
    public class GitCommitMustBeReachableFromGitReference
    {
        readonly ILogger logger;

        public GitCommitMustBeReachableFromGitReference(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Only logs when the commit is not reachable. It never throws, so a release with an
        /// unreachable commit is still created.
        /// </summary>
        public async Task Check(Project project, IGitRepository repository, GitCommit commit, GitRef gitRef, CancellationToken cancellationToken)
        {
            // The repository is asked directly, so this check costs a Git lookup each time it
            // runs.
            var isCommitReachableFromReference = await repository.IsCommitReachableFromReference(commit, gitRef, cancellationToken);
            if (!isCommitReachableFromReference)
            {
                logger.Warning("Git commit {Commit} is not reachable from Git reference {GitReference} in repository {RepositoryUri} being used by project {Project}. " +
                               "In the future this check will result in an error as it is bypasses channel protections. Please consider letting the customer know that this behaviour will change in the future.",
                    commit.Value, gitRef.ToShortName(), repository.Uri.ObfuscateUriPath(), project.Name
                );
            }
        }
    }
}
