/*
 * Keeps a local clone of one remote Git repository and runs reads, fetches, commits and pushes
 * against it through LibGit2Sharp. Nearly every operation first calls GetClonedRepository. That
 * method reuses the cached handle while the directory still validates; otherwise it opens or
 * clones under repositoryLock and caches the handle in repositoryLazy. Commit lookups check local
 * objects first and fetch only on a miss, and a second semaphore serializes the fetches. Each
 * successful remote listing, clone or fetch marks the read credential as valid in the shared
 * cache, and most steps record a tracing Activity tagged with the clone directory and URI.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.Cloned;
using Octopus.Git.Repositories.References;
using Octopus.Git.Telemetry;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Git.Repositories;

public class RepositoryClone : IRepositoryClone, IDisposable
{
    private readonly Uri uri;
    private readonly ILogger logger;
    private readonly IGitSpaceLimit gitSpaceLimit;
    private readonly IOctopusFileSystem fileSystem;
    private readonly IClock clock;
    private readonly IGitCredentialValidationCache gitCredentialValidationCache;
    /// <summary>
    /// Serializes Fetch calls on this instance so that two fetches never run against the same
    /// repository handle at once.
    /// </summary>
    private readonly SemaphoreSlim semaphore = new(1, 1);
    /// <summary>
    /// Cached handle to the opened clone. It stays null until GetClonedRepository succeeds, and
    /// CheckUninitializedRepository sets it back to null to force a fresh clone.
    /// </summary>
    private Repository? repositoryLazy;
    private readonly DirectoryInfo cloneDirectory;

    /// <summary>
    /// Guards the open-or-clone section of GetClonedRepository, so only one caller at a time can
    /// create or replace the clone.
    /// </summary>
    private SemaphoreSlim repositoryLock = new(1, 1);
    /// <summary>
    /// Set at clone time to whether the remote had any references. It starts true, so
    /// CheckUninitializedRepository does nothing until a clone has found an empty remote.
    /// </summary>
    private bool isInitialized = true;

    public RepositoryClone(Uri uri,
        DirectoryInfo cloneDirectory,
        ILogger logger,
        IGitSpaceLimit gitSpaceLimit,
        IOctopusFileSystem fileSystem,
        IClock clock,
        IGitCredentialValidationCache gitCredentialValidationCache)
    {
        this.uri = uri;
        this.gitSpaceLimit = gitSpaceLimit;
        this.fileSystem = fileSystem;
        this.clock = clock;
        this.gitCredentialValidationCache = gitCredentialValidationCache;
        this.cloneDirectory = cloneDirectory;
        // Every message from this instance carries the repository URI and the clone directory.
        this.logger = logger.ForRepositoryUri(uri).ForRepositoryDirectory(cloneDirectory);
    }

    /// <summary>
    /// Deletes the whole clone directory. It leaves repositoryLazy alone, so a caller that keeps
    /// using the instance must clear the cache itself, as CheckUninitializedRepository does.
    /// </summary>
    public async Task PurgeDirectory(CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        await fileSystem.DeleteDirectoryAsync(cloneDirectory.FullName, cancellationToken);
    }

    public bool RepositoryIsValid()
    {
        using var activity = StartGitActivity();
        // Checks the on-disk path rather than the cached handle. This is how the fast path in
        // GetClonedRepository notices a directory that was deleted or damaged.
        var repoIsValid = Repository.IsValid(cloneDirectory.FullName);
        if (!repoIsValid)
        {
            logger.Warning("Git directory exists but is not a valid repository.");
        }

        return repoIsValid;
    }

    /// <summary>
    /// Proves access by listing remote references with the read credential; any failure surfaces as
    /// the exception thrown by that listing.
    /// </summary>
    public async Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        await ListRemoteReferences(credential, cancellationToken);
    }

    public async Task PushRefSpec(GitCommit commit, GitBranch branch, IRepositoryGitCredential credential, CancellationToken cancellationToken, PushOptions? options = null)
    {
        using var activity = StartGitActivity();
        // Turns the branch into a full ref name; for example, branch main becomes refs/heads/main.
        var refName = $"refs/heads/{branch.ToShortName()}";
        await PushRefSpec(commit, refName, credential, cancellationToken, options);
    }

    public async Task PushRefSpec(GitCommit commit, string target, IRepositoryGitCredential credential, CancellationToken cancellationToken, PushOptions? options = null)
    {
        using var activity = StartGitActivity();
        var repository = await GetClonedRepository(credential, cancellationToken);
        options ??= new PushOptions();

        // A credentials provider supplied by the caller in options is kept; only when none is
        // given is the write credential resolved from the URI.
        if (options.CredentialsProvider is null)
        {
            var writeCredential = await credential.GetWriteCredential(uri, cancellationToken);
            options.CredentialsProvider = writeCredential.ToLibGit2SharpCredentialHandler();
        }

        // Single requires exactly one remote, which the clone created by GetClonedRepository has.
        var remote = repository.Network.Remotes.Single();

        await Task.Run(() =>
        {
            using var activity = StartGitActivity(name: $"{nameof(PushRefSpec)}.Pushing");
            activity?.SetTag("octopus.git.ref", target.ToGitBranch().Value);
            // The commit is pushed through a temporary ref named with a fresh GUID, giving a
            // refspec such as temps/<guid>:refs/heads/main. The finally block removes that ref
            // whether or not the push succeeds.
            var tempRefspec = repository.Refs.Add(name: $"temps/{Guid.NewGuid()}", commit.Value);
            var refSpec = $"{tempRefspec.CanonicalName}:{target}";
            try
            {
                repository.Network.Push(remote, refSpec, options);
            }
            finally
            {
                repository.Refs.Remove(tempRefspec);
            }
        }, cancellationToken);

        // Runs after the push because pushing to a remote that was empty at clone time can give it
        // history.
        await CheckUninitializedRepository(credential, cancellationToken);
    }

    async Task CheckUninitializedRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        // Only a clone made from a remote with no references (isInitialized false) needs this
        // check.
        if (isInitialized)
        {
            return;
        }

        // The remote had no references when cloned; any references now mean it has gained history,
        // such as from the push just made.
        var remoteReferences = await ListRemoteReferences(credential, cancellationToken);

        var repositoryNowExists = remoteReferences.Any();
        if (repositoryNowExists)
        {
            // Deleting the directory and clearing the cache makes the next GetClonedRepository
            // clone again, this time bare, because the remote now has references.
            await PurgeDirectory(cancellationToken);
            repositoryLazy = null;
        }
    }

    async Task<List<Reference>> ListRemoteReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var readCredential = await credential.GetReadCredential(uri, cancellationToken);
        // Lists references straight from the remote URL without touching the local clone. If the
        // listing throws, the credential is not marked valid.
        var result = Repository.ListRemoteReferences(uri.AbsoluteUri, readCredential.ToLibGit2SharpCredentialHandler()).ToList();
        gitCredentialValidationCache.UpdateAsValid(readCredential, uri);
        return result;
    }

    public async Task<GitBranch> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var isolatedRepository = await GetClonedRepository(credential, cancellationToken);
        // Returns the branch named by the clone's HEAD as a GitBranch.
        return isolatedRepository.Head.CanonicalName.ToGitBranch();
    }

    public async Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        await GetClonedRepository(credential, cancellationToken);
    }

    /// <summary>
    /// Uses double-checked locking: a lock-free check of the cached handle, then the same check
    /// again under repositoryLock before any disk or network work.
    /// </summary>
    async Task<Repository> GetClonedRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        if (repositoryLazy is not null && RepositoryIsValid())
        {
            return repositoryLazy;
        }

        await repositoryLock.WaitAsync(cancellationToken);

        try
        {
            // Another caller may have finished cloning while this one waited for the lock, so the
            // check is repeated here.
            if (repositoryLazy is not null && RepositoryIsValid())
            {
                return repositoryLazy;
            }

            var readCredential = await credential.GetReadCredential(uri, cancellationToken);

            await Task.Run(async () =>
            {
                // DirectoryInfo caches its state, so Refresh is needed for Exists to reflect the
                // disk now.
                cloneDirectory.Refresh();
                if (cloneDirectory.Exists)
                {
                    // A valid repository already on disk is reused without cloning; it is opened
                    // after Task.Run returns, like a fresh clone.
                    if (RepositoryIsValid())
                    {
                        return;
                    }

                    // Clears the invalid directory first so the clone starts from an empty
                    // location.
                    await PurgeDirectory(cancellationToken);
                }

                var remotes = await ListRemoteReferences(credential, cancellationToken);
                // An empty remote, such as a newly created repository with zero references, gives
                // false here, which produces a non-bare clone below.
                isInitialized = remotes.Any();

                using var _ = StartGitActivity(name: "GetClonedRepository.Clone");
                try
                {
                    // gitSpaceLimit supplies the transfer progress handler. If the user cancels,
                    // the partial clone is deleted.
                    gitSpaceLimit.DoOperationWithProgressHandler(
                        operation: progressHandler =>
                        {
                            var cloneOptions = new CloneOptions
                            {
                                IsBare = isInitialized,
                                Checkout = false,
                                RecurseSubmodules = false,
                                FetchOptions =
                                {
                                    CredentialsProvider = readCredential.ToLibGit2SharpCredentialHandler(),
                                    OnTransferProgress = progressHandler
                                }
                            };
                            Repository.Clone(uri.AbsoluteUri, cloneDirectory.FullName, cloneOptions);
                        },
                        onUserCancelledOperation: async () => await PurgeDirectory(cancellationToken));
                }
                catch (Exception e)
                {
                    // Any clone failure is rethrown as a DomainException whose message includes
                    // the cause, with the original kept as the inner exception.
                    throw new DomainException("Failed to clone repository: " + e.Message, e);
                }
            }, cancellationToken).ConfigureAwait(false);

            gitCredentialValidationCache.UpdateAsValid(readCredential, uri);

            // This runs for both a reused and a freshly cloned directory. It turns off line-ending
            // conversion and enables long paths in the clone's config before caching the handle.
            var repository = new Repository(cloneDirectory.FullName);
            repository.Config.Set("core.autocrlf", false);
            repository.Config.Set("core.longpaths", true);

            repositoryLazy = repository;
            return repository;
        }
        finally
        {
            repositoryLock.Release();
        }
    }

    public void Dispose()
    {
        // Releases the fetch semaphore and the cached repository handle, if one was opened.
        semaphore.Dispose();
        repositoryLazy?.Dispose();
    }

    public async Task<IReadOnlyFileSystem> GetCommitReaderForReference(GitRepositoryReference reference, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var repo = await GetClonedRepository(credential, cancellationToken);
        // May fetch from the remote if the referenced commit is not yet local.
        var commit = await GetCommitForRef(reference, credential, cancellationToken);

        return new GitCommitReader(repo, commit);
    }

    public async Task<GitCommit?> LookupCommitOrNull(GitCommit gitCommit, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        // Tries a local lookup, then fetches all branches and tags once and looks again; it
        // returns null only when both lookups miss. The result is the full SHA, even when the
        // caller passed an abbreviated one.
        var commit = await LookupLocalCommitByHash(gitCommit, credential, cancellationToken);
        if (commit is not null) return commit.Sha.ToGitCommit();

        await FetchAllBranchesAndTags(credential, cancellationToken);

        commit = await LookupLocalCommitByHash(gitCommit, credential, cancellationToken);
        if (commit is not null) return commit.Sha.ToGitCommit();

        return null;
    }

    async Task<Commit>GetCommitForRef(GitRepositoryReference reference, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var gitCommit = reference.Target;
        var gitRef = reference.Reference;

        // Any other GitRef subtype throws before the repository is touched.
        if (gitRef is not (GitNamedRef or GitCommit or GitTag or GitBranch))
        {
            throw new InvalidOperationException($"Unsupported {nameof(GitRef)} type: {gitRef.GetType().Name}. {nameof(GetCommitForRef)} is only supported for {nameof(GitBranch)} and {nameof(GitTag)} refs");
        }


        // reference.Target is the commit expected for the ref; when it is already local, no
        // network call is made.
        var commit = await LookupLocalCommitByHash(gitCommit, credential, cancellationToken);
        if (commit is not null) return commit;

        if(gitRef is GitCommit)
        {
            // Unless commits are the HEAD of a branch or tag,
            // they will not be returned when calling Fetch with a single commit specified in the refspec.
            // i.e. Fetch(new[] { $"+{commitId}" }). Ideally we would use that overload for it's performance
            // characteristics, but would need to fetch from all remotes. If we don't find the remote branch
            // we will end up fetching all branches and tags anyway, so just do that.
            await FetchAllBranchesAndTags(credential, cancellationToken);
        }
        else
        {
            // For a branch, tag or named ref, only that ref is fetched by its canonical name, for
            // example refs/heads/main.
            await Fetch(credential, cancellationToken, gitRef.ToCanonicalName());
        }

        // If the commit is still missing after the fetch, a GitException is thrown; its message
        // names the ref unless the ref is itself a commit.
        commit = await LookupLocalCommitByHash(gitCommit, credential, cancellationToken);
        if (commit is null)
        {
            if (gitRef is GitCommit)
            {
                throw new GitException($"Could not find commit {gitCommit}.");
            }

            throw new GitException($"Could not find commit {gitCommit} on {gitRef}.");
        }

        return commit;
    }

    async Task<Commit?> LookupLocalCommitByHash(GitCommit gitCommit, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        var repository = await GetClonedRepository(credential, cancellationToken);
        // Lookup may resolve the value as a revision expression. The prefix check keeps only a
        // commit whose SHA starts with the given value, ignoring case, so ab12 matches ab12f… but
        // a value resolving to some other commit is rejected.
        var commit = repository.Lookup<Commit>(gitCommit.Value);
        if (commit is not null && commit.Sha.StartsWith(gitCommit.Value, StringComparison.InvariantCultureIgnoreCase)) return commit;

        return null;
    }

    async Task FetchAllBranchesAndTags(IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var repository = await GetClonedRepository(credential, cancellationToken);
        var remote = repository.Network.Remotes.Single();

        // Maps remote branches to remote-tracking refs under the remote's name and remote tags to
        // local tags.
        await Fetch(credential, cancellationToken, $"refs/heads/*:refs/remotes/{remote.Name}/*", "refs/tags/*:refs/tags/*");
    }

    async Task Fetch(IRepositoryGitCredential credential, CancellationToken cancellationToken, params string[] refSpecs)
    {
        using var activity = StartGitActivity();
        var repository = await GetClonedRepository(credential, cancellationToken);
        var readCredential = await credential.GetReadCredential(uri, cancellationToken);

        await semaphore.WaitAsync(cancellationToken);

        try
        {
            await Task.Run(() =>
            {
                var remote = repository.Network.Remotes.Single();
                // Empties the remote's configured fetch refspecs so that the fetch below uses only
                // the refSpecs passed in.
                repository.Network.Remotes.Update(remote.Name, ru => ru.FetchRefSpecs = new List<string>());
                using var fetchActivity = StartGitActivity(name: $"{nameof(Fetch)}.Fetching");
                gitSpaceLimit.DoOperationWithProgressHandler(
                    operation: onTransferProgress =>
                    {
                        // Prune removes remote-tracking refs that no longer exist on the remote,
                        // so branches deleted upstream disappear locally after a full fetch.
                        var fetchOptions = new FetchOptions
                        {
                            CredentialsProvider = readCredential.ToLibGit2SharpCredentialHandler(),
                            Prune = true,
                            // This is the default, but we have had issues with this silently changing in
                            // previous versions of LibGitSharp, so this is just to make sure it's explicit
                            TagFetchMode = TagFetchMode.Auto,
                            OnTransferProgress = onTransferProgress
                        };
                        repository.Network.Fetch(remote.Name, refSpecs, fetchOptions);
                    },
                    onUserCancelledOperation: null);
            }, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            semaphore.Release();
        }

        gitCredentialValidationCache.UpdateAsValid(readCredential, uri);

        // Logs the clone's disk use in kilobytes, rounded to two decimals; for example, 1536 bytes
        // is logged as 1.5.
        var repoSize = cloneDirectory.GetSpaceUsed();
        logger.Information("Git Repository Root {RepositoryName}. Size (kb): {RepositorySizeKb}", cloneDirectory.Name, Math.Round(repoSize / 1024m, 2));
    }

    /// <summary>
    /// Builds a commit object only and moves no ref; callers publish it with PushRefSpec. A parent
    /// that cannot be found throws even when there are no changes, and an empty change set returns
    /// null.
    /// </summary>
    public async Task<GitCommit?> CommitChangeSet(GitCommit? parent, GitCommitDefinition commitDefinition, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var repository = await GetClonedRepository(credential, cancellationToken);
        Commit? parentGitCommit = null;
        if (parent is not null)
        {
            parentGitCommit = repository.Lookup<Commit>(parent.Value);
            if (parentGitCommit is null) throw new GitException($"Could not commit changes. Could not find commit {parent}");
        }

        if (!commitDefinition.HasChanges())
        {
            // We had nothing to commit, so return null which indicates inform the calling code of this
            // by returning null
            return null;
        }

        // Starts from the parent's tree so unchanged files carry over, or from an empty tree for a
        // root commit.
        var treeDefinition = parentGitCommit is null
            ? new TreeDefinition()
            : TreeDefinition.From(parentGitCommit.Tree);
        // Removals are applied before modifications, so a path listed in both ends up with the new
        // content.
        foreach (var removed in commitDefinition.Removed)
        {
            treeDefinition.Remove(removed);
        }

        foreach (var (path, contents) in commitDefinition.Modified)
        {
            // Each modified file is stored as a UTF-8 blob with non-executable mode, replacing any
            // entry at that path.
            var contentBytes = System.Text.Encoding.UTF8.GetBytes(contents);
            var hash = repository.ObjectDatabase.Write<Blob>(contentBytes);
            treeDefinition.Add(path, hash, Mode.NonExecutableFile);
        }

        var tree = repository.ObjectDatabase.CreateTree(treeDefinition);

        // Use the one clock for consistent time references
        var now = clock.GetLocalTime();
        var author = commitDefinition.Author.ToLibGit2SharpSignature(now);
        var committer = commitDefinition.Committer.ToLibGit2SharpSignature(now);
        // The commit has zero or one parent, so this method never creates a merge.
        var parents = parentGitCommit is null ? Array.Empty<Commit>() : new[] { parentGitCommit };

        // The final false turns off message prettifying, so the description is stored exactly as
        // given.
        var newCommit = repository.ObjectDatabase.CreateCommit(author,
            committer,
            commitDefinition.Description,
            tree,
            parents,
            false);
        return newCommit.Sha.ToGitCommit();
    }

    /// <summary>
    /// Decides whether a commit is an ancestor of the ref's current commit. For example, with main
    /// at C3 and history C1, C2, C3, asking about C2 gives merge base C2 and returns true. A commit
    /// only on another branch gives an older merge base and returns false. A commit that is not
    /// found locally returns false.
    /// </summary>
    public async Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRepositoryReference gitRepositoryReference, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var repository = await GetClonedRepository(credential, cancellationToken);
        var currentGitCommitForRef = await GetCommitForRef(gitRepositoryReference, credential, cancellationToken);

        var gitCommitFromHash = await LookupLocalCommitByHash(gitCommit, credential, cancellationToken);
        if (gitCommitFromHash is null) return false;

        // the ref is pointed at this commit
        if (gitCommitFromHash.Sha == currentGitCommitForRef.Sha) return true;

        var commonBase = repository.ObjectDatabase.FindMergeBase(currentGitCommitForRef, gitCommitFromHash);

        var isReachable = commonBase != null && commonBase.Sha == gitCommitFromHash.Sha;

        return isReachable;
    }

    public async Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, IRepositoryGitCredential credential, CancellationToken cancellationToken)
    {
        using var activity = StartGitActivity();
        var repository = await GetClonedRepository(credential, cancellationToken);

        var fromCommit = await GetCommitForRef(from, credential, cancellationToken);
        var toCommit = await GetCommitForRef(to, credential, cancellationToken);

        if (fromCommit is null) throw new GitException($"Could not find commit {from.Target}");
        if (toCommit is null) throw new GitException($"Could not find commit {to.Target}");

        // Compares the two commits' trees and returns the path of each changed entry; the sequence
        // is evaluated lazily by the caller.
        return repository.Diff.Compare<TreeChanges>(fromCommit.Tree, toCommit.Tree).Select(c => c.Path);
    }

    /// <summary>
    /// CallerMemberName names the activity after the calling method unless a name is passed. The
    /// activity may be null, hence the null-conditional tag calls; directory tags are added only
    /// when the directory has a parent.
    /// </summary>
    public Activity? StartGitActivity([CallerMemberName] string name = "")
    {
        var activity = GitTelemetryExtensionMethods.StartGitActivity(this, name);
        if (cloneDirectory.Parent is not null)
        {
            activity?.AddTag("octopus.git.parentclonedirectory", cloneDirectory.Parent.Name);
            activity?.AddTag("octopus.git.clonedirectory", cloneDirectory.Name);
        }
        activity?.AddTag("octopus.git.repositoryuri", uri.ObfuscateUriPath());
        return activity;
    }
}
