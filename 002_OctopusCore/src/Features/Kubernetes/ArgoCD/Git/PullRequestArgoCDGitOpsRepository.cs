/*
 * Delivers image-update changes through a GitHub pull request instead of committing to the target
 * branch. TryCommitChanges commits to a newly named branch through the base class. Only when a
 * commit was made does it open a pull request from that branch into the target branch. The pull
 * request is titled with the commit message and described by the commit message generator.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes.ArgoCD.Models;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Repositories.GitHub;
using Octopus.Core.Git.Transactions;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Git;

public class PullRequestArgoCDGitOpsRepository : ArgoCDGitOpsRepositoryBase
{
    private readonly GitBranch branch;
    private readonly IGitHubPullRequestCreator gitHubPullRequestCreator;

    public PullRequestArgoCDGitOpsRepository(
        ArgoCDImageUpdateTarget target,
        IGitRepository gitRepository,
        GitBranch branch,
        GitCommit commitToEdit,
        VirtualFileSystemOperation fileSystem,
        ICommitMessageGenerator commitMessageGenerator,
        IGitHubPullRequestCreator gitHubPullRequestCreator) : base(target, gitRepository, commitToEdit, fileSystem, commitMessageGenerator)
    {
        this.branch = branch;
        this.gitHubPullRequestCreator = gitHubPullRequestCreator;
    }

    public override async Task<bool> TryCommitChanges(ImageUpdateChanges changes, GitCommitMessage commitMessage, ITaskLog taskLog, CancellationToken ct)
    {
        // The name is the prefix followed by the first 10 hex characters of a dash-free GUID, e.g.
        // "octopus-argo-cd-3f2a9c01be", and a fresh name is made on every call.
        var prBranch = ("octopus-argo-cd-" + Guid.NewGuid().ToString("N").Substring(0, 10)).ToGitBranch();
        taskLog.Info($"Committing changes via pull request from `{prBranch}` to `{branch}`");
        var newCommitId = await CommitChangesToBranch(changes, prBranch, commitMessage, ct);

        // Without a commit no pull request is opened and the attempt reports false.
        if (newCommitId is null)
            return false;

        // The title is the commit message's string form; the description is generated from the
        // updated image references and the message body.
        await gitHubPullRequestCreator.CreatePullRequest(taskLog, gitRepository.Uri, $"{commitMessage}",
            commitMessageGenerator.GenerateDescription(changes.UpdatedImageReferences, commitMessage.Body), prBranch, branch, ct);
        return true;
    }
}
