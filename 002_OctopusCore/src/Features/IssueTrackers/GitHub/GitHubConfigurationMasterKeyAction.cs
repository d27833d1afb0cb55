/*
 * Marks the GitHub issue-tracker configuration document, found by the GitHub singleton id, for the
 * base master-key action whenever it holds a release-note password.
 */
using Octopus.Core.Features.IssueTrackers.GitHub.Configuration;
using CalvaDor.Extensibility.MasterKey;

namespace Octopus.Core.Features.IssueTrackers.GitHub;

class GitHubConfigurationMasterKeyAction : AbstractExtensionConfigurationMasterKeyAction<GitHubConfiguration>
{
    public GitHubConfigurationMasterKeyAction(IMasterKeyActionExtensionConfigurationDocumentStore store) : base(store)
    {
    }

    protected override string Id => GitHubConfigurationStore.SingletonId;

    protected override bool ShouldHandle(GitHubConfiguration config)
    {
        // A missing ReleaseNoteOptions counts as no password, so it is skipped.
        return config.ReleaseNoteOptions?.Password != null;
    }
}
