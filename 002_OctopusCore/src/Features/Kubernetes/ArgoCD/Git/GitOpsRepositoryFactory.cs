/*
 * Builds the object that writes image updates for one ArgoCD target into its Git repository.
 * Create obtains a credentialed repository for the target's URL and resolves the target revision
 * to a branch. It then reads the branch tip and wraps a commit reader for it in a virtual file
 * system. It returns the pull-request variant when asked and the direct-commit variant otherwise.
 * Both variants receive the same repository, branch, tip commit and file system, so their edits
 * start from that tip.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.GitCredentials;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git
{
    public class GitOpsRepositoryFactory : IGitOpsRepositoryFactory
    {
        private readonly IAllowListCredentialedGitRepositoryFactory credentialedGitRepositoryFactory;
        private readonly IPullRequestCreatorFactory pullRequestCreatorFactory;
        private readonly ICommitMessageGenerator commitMessageGenerator;

        public GitOpsRepositoryFactory(
            IAllowListCredentialedGitRepositoryFactory credentialedGitRepositoryFactory,
            ICommitMessageGenerator commitMessageGenerator,
            IPullRequestCreatorFactory pullRequestCreatorFactory)
        {
            this.credentialedGitRepositoryFactory = credentialedGitRepositoryFactory;
            this.pullRequestCreatorFactory = pullRequestCreatorFactory;
            this.commitMessageGenerator = commitMessageGenerator;
        }

        public async Task<IArgoCDGitOpsRepository?> Create(ArgoCDImageUpdateTarget target,
                                                           ITaskLog log,
                                                           bool createPullRequest,
                                                           CancellationToken cancellationToken)
        {
            var gitRepository = await credentialedGitRepositoryFactory.GetCredentialedRepository(target.RepoUrl, log, cancellationToken);

            var branch = await GetBranchFromRef(gitRepository, target.TargetRevision, cancellationToken);

            // An unknown revision stops creation here with the revision name in the message,
            // before any commit is read.
            if (branch is null)
                throw new GitReadFailedException($"Branch '{target.TargetRevision}' not found in repository.");

            // The tip is captured once; the file system and later edits are based on this commit.
            var commitToEdit = await gitRepository.GetTipOfRef(branch, cancellationToken);

            var (_, _, commitReader) = await gitRepository.GetCommitReader(commitToEdit, cancellationToken);

            var fileSystem = new VirtualFileSystemOperation(commitReader);

            if (createPullRequest)
            {
                // The pull request creator is only built when a pull request is requested, so its
                // credential loading is skipped for direct commits.
                var pullRequestCreator = await pullRequestCreatorFactory.CreatePullRequestCreator(target.RepoUrl, log, cancellationToken);
                return new PullRequestArgoCDGitOpsRepository(target, gitRepository, branch, commitToEdit, fileSystem, commitMessageGenerator, pullRequestCreator);
            }

            // Default to direct commit if the user hasn't requested a PR.
            return new DirectCommitArgoCDGitOpsRepository(target, gitRepository, branch, commitToEdit, fileSystem, commitMessageGenerator);
        }

        /// <summary>
        /// "HEAD" in any letter case maps to the repository's default branch, and anything else is
        /// looked up as a branch name. For example, "head" gives the default branch and "main"
        /// gives GetBranch("main").
        /// </summary>
        static async Task<GitBranch?> GetBranchFromRef(IGitRepository repository, string revision, CancellationToken ct) =>
            revision.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                ? await repository.GetDefaultBranch(ct)
                : await repository.GetBranch(revision, ct);
    }
}
