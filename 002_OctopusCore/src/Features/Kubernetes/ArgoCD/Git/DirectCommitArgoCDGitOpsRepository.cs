/*
 * Commits image-update changes straight to the target branch of the GitOps repository. The branch
 * is fixed at construction. TryCommitChanges logs the branch and hands the changes to the base
 * class's CommitChangesToBranch. It then logs the repository URI with the resulting commit id and
 * reports whether a commit id came back.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git
{
    public class DirectCommitArgoCDGitOpsRepository : ArgoCDGitOpsRepositoryBase
    {
        private readonly GitBranch branch;

        public DirectCommitArgoCDGitOpsRepository(
            ArgoCDImageUpdateTarget target,
            IGitRepository gitRepository,
            GitBranch branch,
            GitCommit commitToEdit,
            VirtualFileSystemOperation fileSystem,
            ICommitMessageGenerator commitMessageGenerator) : base(target, gitRepository, commitToEdit, fileSystem, commitMessageGenerator)
        {
            this.branch = branch;
        }

        public override async Task<bool> TryCommitChanges(ImageUpdateChanges changes, GitCommitMessage commitMessage, ITaskLog taskLog, CancellationToken ct)
        {
            taskLog.Info($"Committing changes via direct commit to `{branch}`");
            var newCommitId = await CommitChangesToBranch(changes, branch, commitMessage, ct);
            taskLog.Info($"Changes committed to Git repository {gitRepository.Uri.AbsoluteUri} with commit ID: {newCommitId}");
            // A null commit id from the base class means no commit was made, which is reported as
            // false.
            return newCommitId is not null;
        }
    }
}
