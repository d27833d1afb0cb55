/*
 * Gives access to one remote Git repository by pairing a local clone (repositoryClone) with a
 * reference cache (repositoryReferences). Branch, tag and ref queries go to the reference cache,
 * while commit lookup, file reading, diffs and pushes go to the clone. Every public method opens a
 * telemetry activity that lasts for the call. Names are turned into references by
 * ResolveGitRefOrNull, which several other methods build on. The methods that push to the remote,
 * CreateBranch and CommitChangeSets, invalidate the cached references afterwards so later reads do
 * not return the state from before the push.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using Octopus.CoreUtilities;
using Octopus.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.CommitReaders;
using Octopus.Git.Repositories.References;
using Octopus.Git.Telemetry;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories
{
    /// <summary>
    /// Owns both injected dependencies: Dispose disposes the clone and the reference cache, so
    /// neither may be shared with another live instance.
    /// </summary>
    public class RawGitRepository : IRawGitRepository
    {
        readonly DirectoryInfo cloneDirectory;
        readonly IRepositoryClone repositoryClone;
        readonly IGitRepositoryReferences repositoryReferences;

        public RawGitRepository(Uri uri,
            DirectoryInfo cloneDirectory,
            IRepositoryClone repositoryClone,
            IGitRepositoryReferences repositoryReferences)
        {
            Uri = uri;
            this.cloneDirectory = cloneDirectory;
            this.repositoryClone = repositoryClone;
            this.repositoryReferences = repositoryReferences;
        }

        public Uri Uri { get; }

        /// <summary>
        /// Returns the directory given to the constructor as it is, without checking that it exists
        /// or has been cloned into.
        /// </summary>
        public DirectoryInfo GetClonePath()
        {
            return cloneDirectory;
        }

        /// <summary>
        /// Virtual so derived types can add their own cleanup. The clone is disposed before the
        /// reference cache.
        /// </summary>
        public virtual void Dispose()
        {
            repositoryClone.Dispose();
            repositoryReferences.Dispose();
        }

        /// <summary>
        /// ResolveGitRefOrNull also calls this method between its first and second lookup attempts.
        /// </summary>
        public async Task InvalidateReferences(CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            await repositoryReferences.InvalidateReferences(cancellationToken);
        }

        public async Task<GitRef[]> ListReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // Each result pairs a Reference with its Target commit, and the listing methods return
            // only the Reference part.
            var results = await repositoryReferences.References(credential, cancellationToken);
            return results.Select(b => b.Reference)
                          .ToArray();
        }

        public async Task<GitBranch[]> ListBranches(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            var results = await repositoryReferences.Branches(credential, cancellationToken);
            return results.Select(b => b.Reference)
                          .ToArray();
        }

        public async Task<GitBranch?> GetBranch(string branchName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // Does not invalidate first, unlike GetTipOfRef, so it answers from whatever the
            // reference cache currently holds. It returns null when no branch has that name.
            var result = await repositoryReferences.BranchOrNull(branchName, credential, cancellationToken);
            return result?.Reference;
        }

        public async Task<GitTag[]> ListTags(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            var results = await repositoryReferences.Tags(credential, cancellationToken);
            return results.Select(b => b.Reference)
                          .ToArray();
        }

        public async Task<GitTag?> GetTag(string tagName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            var result = await repositoryReferences.TagOrNull(tagName, credential, cancellationToken);
            return result?.Reference;
        }

        public async Task<GitNamedRef?> GetExactNamedRef(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // Returns null rather than throwing when nothing matches. SearchNamedGitRefOrNull
            // below uses the reference cache's search lookup instead of the exact one.
            var result = await repositoryReferences.ExactNamedReferenceOrNull(refName, credential, cancellationToken);
            return result?.Reference;
        }

        public async Task<GitNamedRef?> SearchNamedGitRefOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            var result = await repositoryReferences.SearchNamedGitRefOrNull(refName, credential, cancellationToken);
            return result?.Reference;
        }

        public async Task<GitBranch?> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // The default branch is asked of the clone, not of the reference cache.
            return await repositoryClone.GetDefaultBranch(credential, cancellationToken);
        }

        public async Task<GitBranch> CreateBranch(string newBranchName, GitRef baseGitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // Invalidating first means the base lookup and the duplicate check below do not rely
            // on references that were cached before this call.
            await repositoryReferences.InvalidateReferences(cancellationToken);

            // The base is resolved by its canonical name in the same order as ResolveGitRefOrNull:
            // commit, then tag, then branch, then exact name.
            var baseReference = await ResolveGitRefOrNull(baseGitRef.ToCanonicalName(), credential, cancellationToken);
            if (baseReference is null)
            {
                throw new Exception($"Unable to resolve gitRef {baseGitRef.ToCanonicalName()} to a known commit");
            }

            // A name that already exists is rejected before anything is pushed to the remote.
            var existingBranchOrNull = await repositoryReferences.BranchOrNull(newBranchName, credential, cancellationToken);
            if (existingBranchOrNull is not null)
            {
                throw new InvalidOperationException($"Can not create branch '{existingBranchOrNull.Reference.Value}', it already exists.");
            }

            // The returned commit is discarded, and the call is made on the clone before the push
            // only for what the lookup itself does.
            await repositoryClone.LookupCommitOrNull(baseReference.Target, credential, cancellationToken);

            // Pushes the base commit straight to refs/heads/<name>. If newBranchName is "feature",
            // the target ref is "refs/heads/feature".
            await repositoryClone.PushRefSpec(baseReference.Target, $"refs/heads/{newBranchName}", credential, cancellationToken, null);
            // References are invalidated again and the branch is read back, so the returned branch
            // comes from the refreshed references. If it cannot be found there, the creation is
            // treated as failed.
            await repositoryReferences.InvalidateReferences(cancellationToken);
            var result = await repositoryReferences.BranchOrNull(newBranchName, credential, cancellationToken);
            if (result is null)
            {
                throw new Exception($"Unable to find newly created branch {newBranchName}");
            }

            return result.Reference;
        }

        public async Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            await repositoryClone.EnsureCanConnectToRemote(credential, cancellationToken);
        }

        public virtual async Task<(GitRef GitRef, GitCommit? GitCommit, IReadOnlyFileSystem FileSystem)> GetCommitReader(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // With no references at all, only a branch can be served: the result has a null commit
            // and an empty file system, so callers can treat the branch as existing but empty.
            if (!await repositoryReferences.HasReferences(credential, cancellationToken))
            {
                //This will happen when an empty repository is freshly initialized
                if (gitRef is not GitBranch gitBranch)
                    throw new GitException(
                        $"Can not get a commit reader for {gitRef.GetType()} on an uninitialized repository. Only branches are supported.");
                return (gitBranch, null, new EmptyReadOnlyFileSystem());
            }
            // A missing ref throws GitRefNotFoundException, after ResolveGitRefOrNull has already
            // retried once with invalidated references.
            var resolvedReference = await ResolveGitRefOrNull(gitRef.ToCanonicalName(), credential, cancellationToken);
            if (resolvedReference is null) throw new GitRefNotFoundException(gitRef);

            var reader = await repositoryClone.GetCommitReaderForReference(resolvedReference, credential, cancellationToken);
            // The returned ref is the resolved one and may differ in type from the input. For
            // example, a ref whose name looks like a commit hash found in the clone comes back as
            // a GitCommit.
            return (resolvedReference.Reference, resolvedReference.Target, reader);
        }

        public async Task<GitCommit> GetTipOfRef(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // A commit is its own tip, so it is returned without any lookup.
            if (gitRef is GitCommit commit)
            {
                //early exit early if it's a commit
                return commit;
            }
            // References are invalidated before every non-commit lookup, so the tip reflects the
            // remote as read now. The switch arms are tried in order, so a value that matches
            // GitBranch or GitTag never reaches the GitNamedRef arm.
            await repositoryReferences.InvalidateReferences(cancellationToken);
            GitRepositoryReference? result = gitRef switch
            {
                GitBranch gitBranch => await repositoryReferences.BranchOrNull(gitBranch.ToCanonicalName(), credential, cancellationToken),
                GitTag tag => await repositoryReferences.TagOrNull(tag.ToCanonicalName(), credential, cancellationToken),
                GitNamedRef namedRef => await repositoryReferences.ExactNamedReferenceOrNull(namedRef.ToCanonicalName(), credential, cancellationToken),
                _ => throw new ArgumentException($"Unknown GitRef type {gitRef.GetType()}")
            };
            if (result != null)
            {
                return result.Target;
            }

            throw new GitRefNotFoundException(gitRef);
        }

        /// <summary>
        /// Throwing form of ResolveGitRefOrNull, for callers that need a reference.
        /// </summary>
        public async Task<GitRepositoryReference> ResolveGitRef(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();
            var result = await ResolveGitRefOrNull(gitRefName, credential, cancellationToken);
            if (result is null)
            {
                throw new GitRefNotFoundException(gitRefName);
            }

            return result;
        }

        public async Task<GitRepositoryReference?> ResolveGitRefOrNull(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // Tries the name in a fixed order and returns the first hit. If a tag and a branch are
            // both named "v1", the tag wins. A name that looks like a commit but is not found in
            // the clone falls through to the tag, branch and exact-name lookups.
            async Task<GitRepositoryReference?> DoResolve()
            {
                if (GitCommit.LooksLikeACommit(gitRefName))
                {
                    var gitCommit = gitRefName.ToGitCommit();
                    var commit = await repositoryClone.LookupCommitOrNull(gitCommit, credential, cancellationToken);
                    if (commit != null)
                    {
                        // A bare commit has no separate ref, so the commit is used as both
                        // Reference and Target.
                        var incompleteInitializationReference = new GitRepositoryReference<GitCommit>(commit, commit);
                        return incompleteInitializationReference;
                    }
                }

                var tagOrNull = await repositoryReferences.TagOrNull(gitRefName, credential, cancellationToken);
                if (tagOrNull is not null)
                {
                    return tagOrNull;
                }

                var branchOrNull = await repositoryReferences.BranchOrNull(gitRefName, credential, cancellationToken);
                if (branchOrNull is not null)
                {
                    return branchOrNull;
                }

                return await repositoryReferences.ExactNamedReferenceOrNull(gitRefName, credential, cancellationToken);
            }

            using var activity = this.StartGitActivity();
            var result = await DoResolve();
            // Only a null result is retried. A match found in stale cached references is returned
            // without refreshing. If the second attempt also fails, null is returned.
            if (result is null)
            {
                await InvalidateReferences(cancellationToken);
                result = await DoResolve();
            }

            return result;
        }

        /// <summary>
        /// Commit definitions are chained: each one is committed on top of the previous result,
        /// starting from startingCommit. Definitions without changes are skipped.
        /// </summary>
        public async Task<GitCommit?> CommitChangeSets(
            GitCommit? startingCommit,
            GitBranch gitBranch,
            GitCommitDefinition[] commitDefinitions,
            IRepositoryGitCredential credential,
            CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            var currentCommit = startingCommit;
            foreach (var commitDefinition in commitDefinitions)
            {
                if (commitDefinition.HasChanges())
                {
                    currentCommit = await repositoryClone.CommitChangeSet(currentCommit, commitDefinition, credential, cancellationToken);
                }
            }

            // Nothing to push means null. For example, three definitions with no changes leave
            // currentCommit equal to startingCommit, so the method returns null and pushes
            // nothing. The same happens when startingCommit is null and nothing is committed.
            if (currentCommit is null || currentCommit == startingCommit) return null;

            //When we push we have a default refspec defined on the clone repo on each remote.
            //It's it's own kind of special magic
            await repositoryClone.PushRefSpec(currentCommit, gitBranch, credential, cancellationToken, null);

            // Invalidated after the push so reads of gitBranch see the new tip.
            await InvalidateReferences(cancellationToken);
            return currentCommit;
        }

        public async Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            // Resolving the ref throws GitRefNotFoundException if the ref is unknown, before the
            // clone is asked about reachability.
            var reference = await ResolveGitRef(gitRef.ToCanonicalName(), credential, cancellationToken);

            return await repositoryClone.IsCommitReachableFromReference(gitCommit, reference, credential, cancellationToken);
        }

        public async Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from,
            GitRepositoryReference to,
            IRepositoryGitCredential credential,
            CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            //no cloning should be necessary, since the from and to arguments should be downloaded already
            return await repositoryClone.GetFilePathsChangedBetween(from, to, credential, cancellationToken);
        }

        /// <summary>
        /// Forwards to the clone, which decides how the clone directory is filled.
        /// </summary>
        public async Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            using var activity = this.StartGitActivity();

            await repositoryClone.CloneRepository(credential, cancellationToken);
        }
    }
}
