/*
 * Recomputes the Git sync status of every source of an Argo CD application when an event reports
 * that its sync sources changed. Handle loads the application, all space Git credentials and the
 * stored per-source Git states keyed by source index, then walks the sources in order. For each
 * source with a stored state, ProcessApplicationSource records InSync, GitDrift or Unknown and
 * saves the state, reading the synced commit only when the cheaper checks cannot decide. Drift is
 * found by comparing stored hashes of replaced files, then by re-applying stored JSON patches to
 * patched files at that commit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Features.Kubernetes.Patching;
using Octopus.Core.Features.Kubernetes.Patching.JsonPatch;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using Octopus.Git.Repositories;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;
using Serilog;
using YamlDotNet.RepresentationModel;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Rules.WhenGitSyncStatusSourcesChange;

[Endpoint("CoreEndpoint")]
public class RecalculateGitSyncStatus : IEventuallyHandleEvent<ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1>
{
    /// <summary>
    /// Gates the whole handler; when it is disabled, events are dropped without reading or writing
    /// anything.
    /// </summary>
    VerifyArgoCDApplicationHealthFeatureToggle featureToggle;

    readonly IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore;
    readonly IDocumentStore<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId> gitStateStore;
    readonly IGitRepositoryFactory repositoryFactory;
    readonly IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore;
    readonly SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory;
    readonly ILogger logger;

    public RecalculateGitSyncStatus(
        IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore,
        IDocumentStore<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId> gitStateStore,
        IGitRepositoryFactory repositoryFactory,
        SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory,
        ILogger logger,
        IReadOnlyDocumentStore<SpaceGitCredential, string> gitCredentialStore,
        VerifyArgoCDApplicationHealthFeatureToggle featureToggle)
    {
        this.featureToggle = featureToggle;
        this.applicationStore = applicationStore;
        this.gitStateStore = gitStateStore;
        this.repositoryFactory = repositoryFactory;
        this.gitCredentialStore = gitCredentialStore;
        this.gitCredentialSelectorFactory = gitCredentialSelectorFactory;
        this.logger = logger;
    }

    /// <summary>
    /// Returns early, writing nothing, when the toggle is off or the application no longer exists.
    /// Credentials and states are loaded once per event and shared by all of the application's
    /// sources.
    /// </summary>
    public async Task Handle(ArgoCDApplicationGitSyncStatusSourcesModifiedEventV1 e, CancellationToken cancellationToken)
    {
        if (!await featureToggle.IsEnabled(cancellationToken))
        {
            return;
        }

        var application = await applicationStore.GetOrNullAsync(e.ApplicationId, cancellationToken);
        if (application is null)
        {
            return;
        }

        // All credentials are loaded so that the selector can choose the most specific match for
        // each source's repository URL.
        var gitCredentials = await gitCredentialStore.Query().ToListAsync(cancellationToken);
        var gitCredentialSelector = gitCredentialSelectorFactory(gitCredentials);

        // Keyed by source index, so each source finds its own state by its Index.
        var gitStates = await gitStateStore.Query()
            .Where(s => s.ArgoCDApplicationId == e.ApplicationId)
            .ToDictionaryAsync(s => s.ArgoCDApplicationSourceIndex, s => s, cancellationToken);

        // Sources are handled one after another, each awaited before the next starts.
        foreach (var source in application.ApplicationSources)
        {
            await ProcessApplicationSource(gitStates, source, gitCredentialSelector, application, cancellationToken);
        }
    }

    async Task ProcessApplicationSource(
        Dictionary<int, ArgoCDApplicationSourceGitState> gitStates,
        ArgoCDApplicationSource source,
        SpaceGitCredentialSelector gitCredentialSelector,
        ArgoCDApplication application,
        CancellationToken cancellationToken)
    {
        // Sources with no stored Git state are left untouched.
        if (!gitStates.TryGetValue(source.Index, out var gitState))
        {
            return;
        }

        // A missing sync revision is recorded as GitDrift without any Git access.
        if (source.SyncRevision is null)
        {
            gitState.ChangeGitSyncStatus(ArgoCDGitSyncStatusCode.GitDrift, gitState.CommitSha, source.SyncRevision);
            await gitStateStore.Update(gitState, cancellationToken);
            return;
        }

        if (!gitState.StatusRequiresRefresh(source.SyncRevision))
        {
            return;
        }

        // When the synced revision is the very commit the state was recorded against, the files
        // cannot differ, so InSync is stored without fetching the repository.
        if (gitState.CommitSha == source.SyncRevision)
        {
            gitState.ChangeGitSyncStatus(ArgoCDGitSyncStatusCode.InSync, gitState.CommitSha, source.SyncRevision);
            await gitStateStore.Update(gitState, cancellationToken);
            return;
        }

        // The second element of the returned tuple is not used; with no matching credential the
        // source is skipped and its state is not updated.
        var (credential, _) = gitCredentialSelector.GetMostSelectiveMatchingCredential(source.RepositoryUrl);
        if (credential is null)
        {
            logger.Warning("Could not find git credential for Argo CD application source {ArgoCDGatewayId}/{ArgoCDApplicationName}/{ArgoCDApplicationSourceName} ({ArgoCDApplicationSourceIndex}) - skipping git sync status calculation",
                application.ArgoCDGatewayId, application.Name, source.Name, source.Index);
            return;
        }

        var cleanUrl = GitCloneSafeUrl.FromString(source.RepositoryUrl.OriginalString);
        if (cleanUrl is null)
        {
            logger.Warning("Could not normalize repository URL '{RepositoryUrl}' for Argo CD application source {ArgoCDGatewayId}/{ArgoCDApplicationName}/{ArgoCDApplicationSourceName} ({ArgoCDApplicationSourceIndex}) - skipping git sync status calculation",
                source.RepositoryUrl,
                application.ArgoCDGatewayId, application.Name, source.Name, source.Index);
            return;
        }

        var repository = await repositoryFactory.GetOrCreate(new GitRepositoryAccessSettings(cleanUrl.ToString(), credential), cancellationToken);

        // A revision that fails LooksLikeACommit becomes null here and is stored as Unknown below
        // instead of being resolved in the repository.
        var commit = GitCommit.LooksLikeACommit(source.SyncRevision)
            ? source.SyncRevision.ToGitCommit()
            : null;

        if (commit is null)
        {
            logger.Warning("Sync revision for Argo CD application source {ArgoCDGatewayId}/{ArgoCDApplicationName}/{ArgoCDApplicationSourceName} ({ArgoCDApplicationSourceIndex}) does not look like a commit has ('{SyncRevision}') - skipping git sync status calculation",
                application.ArgoCDGatewayId, application.Name, source.Name, source.Index,
                source.SyncRevision);
            gitState.ChangeGitSyncStatus(ArgoCDGitSyncStatusCode.Unknown, gitState.CommitSha, source.SyncRevision);
            await gitStateStore.Update(gitState, cancellationToken);
            return;
        }

        // Only the file reader for that commit is used.
        var (_, _, commitReader) = await repository.GetCommitReader(commit, cancellationToken);

        // Replaced files are checked first; patched files are read only when no replaced file has
        // changed, so the first drift found stops further reads.
        var isDrifted = await AnyReplacedFilesChanged(commitReader, gitState.ReplacedFiles, cancellationToken);
        if (!isDrifted)
        {
            // No drift detected yet; check for drift to patched files
            isDrifted = await AnyJsonPatchedFilesChanged(commitReader, gitState.PatchedFiles, cancellationToken);
        }

        // Both outcomes keep the stored CommitSha and record the new sync revision.
        if (isDrifted)
        {
            gitState.ChangeGitSyncStatus(ArgoCDGitSyncStatusCode.GitDrift, gitState.CommitSha, source.SyncRevision);
            await gitStateStore.Update(gitState, cancellationToken);
        }
        else
        {
            // Default to in-sync given what we know
            gitState.ChangeGitSyncStatus(ArgoCDGitSyncStatusCode.InSync, gitState.CommitSha, source.SyncRevision);
            await gitStateStore.Update(gitState, cancellationToken);
        }
    }

    /// <summary>
    /// Returns true at the first file whose current text hashes differently from the stored hash.
    /// Missing or empty files are skipped, so a deleted file does not count as drift.
    /// </summary>
    async Task<bool> AnyReplacedFilesChanged(IReadOnlyFileSystem commitReader, IReadOnlyCollection<FileHash> replacedFiles, CancellationToken cancellationToken)
    {
        foreach (var (path, hash) in replacedFiles)
        {
            var text = await TryGetFileText(commitReader, path, cancellationToken);
            if (string.IsNullOrEmpty(text))
            {
                continue;
            }
            if (HashCalculator.Hash(text) != hash)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports drift when re-applying a stored patch would still change the file at this commit.
    /// For example, if a patch sets replicas to 3 and the file now has 3, the content is unchanged
    /// and no drift is reported; if the file has 2, the result differs and true is returned. A
    /// missing or empty file is skipped, a patch that deserializes to null counts as drift, and a
    /// patch that fails to apply is logged and also counts as drift.
    /// </summary>
    async Task<bool> AnyJsonPatchedFilesChanged(IReadOnlyFileSystem commitReader, IReadOnlyCollection<FileJsonPatch> patchedFiles, CancellationToken cancellationToken)
    {
        foreach (var (path, serializedPatch) in patchedFiles)
        {
            var content = await TryGetFileText(commitReader, path, cancellationToken);
            try
            {
                // Get the JSON patches applied to the given content
                var patch = JsonSerializer.Deserialize<JsonPatchDocument>(serializedPatch);

                if (!string.IsNullOrEmpty(content))
                {
                    // Skip flagging as a change when the patches don't alter the file
                    if (patch is null || ApplyingPatchChangesContent(content, patch))
                    {
                        // The patch changed the output of the file, so we can't be in-sync any more
                        return true;
                    }
                }
            }
            catch (JsonPatchApplicationException ex)
            {
                logger.Warning(ex, "Could not patch file at {Path} to calculate ArgoCD git sync status", path);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each YAML document becomes one element of a JSON array, so a multi-document file is compared
    /// as a whole, and patch paths address documents by their array index. The comparison is
    /// structural, so formatting or key order alone does not count as a change.
    /// </summary>
    static bool ApplyingPatchChangesContent(string contentToTest, JsonPatchDocument patch)
    {
        var yaml = new YamlStream();
        yaml.Load(new StringReader(contentToTest));

        // Arrange
        var originalContent = new System.Text.Json.Nodes.JsonArray(yaml.Documents.Select(d => d.ToJsonNode()).ToArray());

        // Act
        var patchedContent = patch.Apply(originalContent);

        // Assert
        return !System.Text.Json.Nodes.JsonNode.DeepEquals(originalContent, patchedContent);
    }

    /// <summary>
    /// Only a missing file is absorbed, by logging it and returning null; any other read error
    /// propagates to the caller.
    /// </summary>
    async Task<string?> TryGetFileText(IReadOnlyFileSystem commitReader, string path, CancellationToken cancellationToken)
    {
        try
        {
            return await commitReader.GetFileText(path, cancellationToken);
        }
        catch (FileNotFoundException ex)
        {
            logger.Warning(ex, "Failed getting file content for git status sync calculation");
        }

        return null;
    }
}
