using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.References;
using Octopus.Git.Telemetry;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Git.Repositories
{
    /// <summary>
    /// This ensures that all secondary operations (ListTags, ListBranches, etc)
    /// also do an ensure connect if the credential has changed (github installation/app token etc) expires.
    ///
    /// This may not cover all use cases but it's worth noting that the reason
    /// this is required is because *secondary* operations can be performed
    /// independently after validation has occurred. In some cases the credential
    /// might expire between validation and this secondary operation, causing the
    /// operation to fail. This decorator ensures that the credentials is valid
    /// before the operation is performed.
    ///
    /// there could be a better way to achieve this but for now this ensures
    /// all git operations are using a valid credential.
    ///
    /// There was an option to call ensure connect for every operation but there are a
    /// lot of times ensure connect is called anyway (provide the initial validate call),
    /// this was done to reduce the number of _calls_ required.
    /// </summary>
    public class CredentialValidatingRawGitRepositoryDecorator : IRawGitRepository
    {
        /// <summary>
        /// Every operation is forwarded to this inner repository; the decorator only adds a
        /// credential check after operations that take a credential.
        /// </summary>
        private readonly IRawGitRepository rawGitRepositoryImplementation;
        /// <summary>
        /// Remembers which read credential and URI pair was last confirmed to connect, so most
        /// calls skip the remote round trip.
        /// </summary>
        private readonly IGitCredentialValidationCache validationCache;

        public CredentialValidatingRawGitRepositoryDecorator(
            IRawGitRepository rawGitRepositoryImplementation,
            IGitCredentialValidationCache validationCache)
        {
            this.rawGitRepositoryImplementation = rawGitRepositoryImplementation;
            this.validationCache = validationCache;
        }

        /// <summary>
        /// Disposing the decorator disposes the wrapped repository, so the decorator owns it and
        /// callers must not dispose the inner one separately.
        /// </summary>
        public void Dispose()
        {
            rawGitRepositoryImplementation.Dispose();
        }

        public Uri Uri => rawGitRepositoryImplementation.Uri;

        /// <summary>
        /// If the credential is no longer known to be valid
        /// then we run the ensure connection to the git remote.
        /// This method is not passed into the target implementation via lambda as the
        /// additional call from wrapping the lambda would really only save a single if statement
        /// but would cost a non trivial increase readability.
        /// </summary>
        /// <param name="t">The action to perform after checking the remote connection</param>
        /// <param name="credential">The credential to use to check usability if required</param>
        /// <param name="cancellationToken">The cancellation token</param>
        /// <typeparam name="T">The return type of the method that's being decorated</typeparam>
        /// <returns></returns>
        private async Task<T> ValidateCredentialBeforeReturning<T>(Func<Task<T>> t, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // we want to run the inner action regardless
            var res = await t();

            // before returning the result we double checking that we can connect to the remote
            var readCredential = await credential.GetReadCredential(Uri, cancellationToken);

            // Runs only after the inner action has finished, so if the inner action throws, no
            // validation happens and the cache is left untouched.
            if (!validationCache.IsStillValid(readCredential, Uri))
            {
                // The activity and its tag are created only on the revalidation path, so traces
                // show how often the cache missed.
                using var activity = GitTelemetryExtensionMethods.StartGitActivity(this, nameof(ValidateCredentialBeforeReturning));
                activity?.AddTag("octopus.git.repositoryuri", Uri.ObfuscateUriPath());
                // revalidate credential as it might have expired or changed
                await rawGitRepositoryImplementation.EnsureCanConnectToRemote(credential, cancellationToken);
                // This is marked valid only after EnsureCanConnectToRemote completes; if that
                // throws, the cache stays stale and the result in res is never returned.
                validationCache.UpdateAsValid(readCredential, Uri);
            }

            // The result was produced before any revalidation, so a caller may receive data
            // fetched with the old credential once the check passes.
            return res;
        }

        public async Task<GitRef[]> ListReferences(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // Every credential-taking read and write below uses the same pattern: run the inner
            // call first, then revalidate if needed.
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.ListReferences(credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitBranch[]> ListBranches(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.ListBranches(credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitBranch> GetBranch(string branchName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetBranch(branchName, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitTag[]> ListTags(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.ListTags(credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitTag> GetTag(string tagName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetTag(tagName, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitNamedRef> GetExactNamedRef(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetExactNamedRef(refName, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitNamedRef> SearchNamedGitRefOrNull(string refName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.SearchNamedGitRefOrNull(refName, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitRepositoryReference> ResolveGitRef(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.ResolveGitRef(gitRefName, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<(GitRef GitRef, GitCommit GitCommit, IReadOnlyFileSystem FileSystem)> GetCommitReader(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetCommitReader(gitRef, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitCommit> GetTipOfRef(GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetTipOfRef(gitRef, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitRepositoryReference> ResolveGitRefOrNull(string gitRefName, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.ResolveGitRefOrNull(gitRefName, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitBranch> CreateBranch(string newBranchName, GitRef baseGitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // Write operations such as creating branches and committing are also checked
            // afterwards, so the write has already happened when a failed revalidation throws.
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.CreateBranch(newBranchName, baseGitRef, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitCommit> CommitChangeSets(GitCommit startingCommit, GitBranch gitBranch, GitCommitDefinition[] commitDefinitions, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.CommitChangeSets(startingCommit, gitBranch, commitDefinitions, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetFilePathsChangedBetween(from, to, credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<GitBranch> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.GetDefaultBranch(credential, cancellationToken), credential, cancellationToken);
        }

        public async Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRef gitRef, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await ValidateCredentialBeforeReturning(() => rawGitRepositoryImplementation.IsCommitReachableFromReference(gitCommit, gitRef, credential, cancellationToken), credential, cancellationToken);
        }

        /// <summary>
        /// This takes no credential, so it is passed straight through with no validation.
        /// </summary>
        public async Task InvalidateReferences(CancellationToken cancellationToken)
        {
            await rawGitRepositoryImplementation.InvalidateReferences(cancellationToken);
        }

        public System.IO.DirectoryInfo GetClonePath()
        {
            return rawGitRepositoryImplementation.GetClonePath();
        }

        /// <summary>
        /// Passed straight through without updating validationCache, so an explicit connect check
        /// here does not refresh the cache.
        /// </summary>
        public async Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            await rawGitRepositoryImplementation.EnsureCanConnectToRemote(credential, cancellationToken);
        }

        public async Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // Cloning is passed through unwrapped and does not touch validationCache.
            await rawGitRepositoryImplementation.CloneRepository(credential, cancellationToken);
        }
    }
}
