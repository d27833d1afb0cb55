/*
 * Converts failures from an inner IRepositoryClone into DomainExceptions whose messages start with
 * "Remote repository returned an error:". Most calls run through one of two
 * HandleLibGit2SharpExceptions overloads, which catch LibGit2SharpException and rethrow it
 * wrapped; GetCommitReaderForReference and Dispose call the inner clone directly. The two
 * PushRefSpec overloads also attach callbacks to the PushOptions: one collects push status errors
 * and, unless the progress-message toggle is on, one collects remote progress messages. After a
 * push finishes without throwing, the handler turns the first collected status error into an
 * exception, adding any remote messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using Octopus.Core.Features.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories;
using Octopus.Git.Repositories.References;
using CalvaDor.MessageContracts.Git;
using Serilog;

namespace Octopus.Core.Git.Repositories
{
    /// <summary>
    /// This class is to decorate the Core RepositoryClone that is a wrapper of the LibGit2Sharp client
    /// so that some common exceptions can be intercepted and turned into DomainExceptions early, and they
    /// aren't just bubbled up from the library.
    ///
    /// Being decorator means that we can _mostly_ simply pass through to the inner implementation while
    /// in exceptional cases we can intercept an exception, wrap it in a `DomainException` and throw that instead.
    /// </summary>
    public class ErrorHandlingRepositoryCloneDecorator : IRepositoryClone
    {
        /// <summary>
        /// Exception message treated the same as a blank one: either is replaced with the caller's
        /// default message and the original exception is logged.
        /// </summary>
        private const string DefaultLibGitExceptionMessage = "No error message has been provided by the native library";
        private readonly IRepositoryClone inner;
        private readonly ILogger logger;
        /// <summary>
        /// When this toggle is enabled, no progress handler is attached to pushes, so push failures
        /// are reported without the remote's messages.
        /// </summary>
        private readonly DisableGitProgressMessagesFeatureToggle disableGitProgressMessagesFeatureToggle;

        public ErrorHandlingRepositoryCloneDecorator(IRepositoryClone inner, ILogger logger, DisableGitProgressMessagesFeatureToggle disableGitProgressMessagesFeatureToggle)
        {
            this.inner = inner;
            this.logger = logger;
            this.disableGitProgressMessagesFeatureToggle = disableGitProgressMessagesFeatureToggle;
        }

        public async Task EnsureCanConnectToRemote(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // "Unable to push to remote." is only the fallback text, used when the library's
            // message is blank or the default one.
            await HandleLibGit2SharpExceptions(async ct => await inner.EnsureCanConnectToRemote(credential, cancellationToken),
                "Unable to push to remote.", cancellationToken);
        }

        public async Task<GitCommit> CommitChangeSet(GitCommit parent, GitCommitDefinition commitDefinition, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await HandleLibGit2SharpExceptions(async ct => await inner.CommitChangeSet(parent, commitDefinition, credential, ct), cancellationToken);
        }

        public async Task<GitCommit?> LookupCommitOrNull(GitCommit gitCommit, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await HandleLibGit2SharpExceptions(async ct => await inner.LookupCommitOrNull(gitCommit, credential, ct), cancellationToken);
        }

        /// <summary>
        /// Not wrapped, so a LibGit2SharpException from this call reaches the caller unchanged.
        /// </summary>
        public async Task<IReadOnlyFileSystem> GetCommitReaderForReference(GitRepositoryReference gitRepositoryReference, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await inner.GetCommitReaderForReference(gitRepositoryReference, credential, cancellationToken);
        }

        public async Task PushRefSpec(GitCommit commit, string target, IRepositoryGitCredential credential, CancellationToken cancellationToken, PushOptions? options = null)
        {
            // Handlers are added to whatever options object is used, so a PushOptions passed in by
            // the caller is changed by this call.
            options = options ?? new PushOptions();
            var statusErrorList = new List<string>();
            var remoteMessages = new List<string>();
            // Status errors do not make the push throw, so they are recorded as "message on
            // reference" and checked only after the push completes.
            options.DecorateOnPushStatusError(error => statusErrorList.Add(error.Message + " on " + error.Reference));

            // The progress handler must be attached before the push starts, or no remote messages
            // are captured for the error text.
            await ConnectProgressMessageHandler(options, remoteMessages, cancellationToken);

            await HandleLibGit2SharpExceptions(async ct => await inner.PushRefSpec(commit, target, credential, ct, options),
                "Unable to push to remote.", cancellationToken, statusErrorList, remoteMessages);
        }

        /// <summary>
        /// Same flow as the string-target overload, with the target given as a GitBranch.
        /// </summary>
        public async Task PushRefSpec(GitCommit commit, GitBranch branch, IRepositoryGitCredential credential, System.Threading.CancellationToken cancellationToken, PushOptions? options = null)
        {
            options = options ?? new PushOptions();
            var statusErrorList = new List<string>();
            var remoteMessages = new List<string>();
            options.DecorateOnPushStatusError(error => statusErrorList.Add(error.Message + " on " + error.Reference));

            await ConnectProgressMessageHandler(options, remoteMessages, cancellationToken);

            await HandleLibGit2SharpExceptions(async ct => await inner.PushRefSpec(commit, branch, credential, ct, options),
                "Unable to push to remote.", cancellationToken, statusErrorList, remoteMessages);
        }

        private async Task ConnectProgressMessageHandler(PushOptions options, List<string> remoteMessages, CancellationToken cancellationToken)
        {
            // The progress handler returns true so that the push keeps going; messages are only
            // collected here and cleaned up later with SanitizeMessage.
            if (!await this.disableGitProgressMessagesFeatureToggle.IsEnabled(cancellationToken))
                options.DecorateProgressHandler(progressMessage =>
                {
                    RemoteMessageProcessor.ProcessMessage(remoteMessages, progressMessage);
                    return true;
                });
        }

        public async Task<bool> IsCommitReachableFromReference(GitCommit gitCommit, GitRepositoryReference gitRepositoryReference, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await HandleLibGit2SharpExceptions(async ct => await inner.IsCommitReachableFromReference(gitCommit, gitRepositoryReference, credential, ct), cancellationToken);
        }

        public async Task<IEnumerable<string>> GetFilePathsChangedBetween(GitRepositoryReference from, GitRepositoryReference to, IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await HandleLibGit2SharpExceptions(async ct => await inner.GetFilePathsChangedBetween(from, to, credential, ct), cancellationToken);
        }

        public void Dispose()
        {
            inner.Dispose();
        }

        public async Task<GitBranch> GetDefaultBranch(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            return await HandleLibGit2SharpExceptions(async ct => await inner.GetDefaultBranch(credential, ct), cancellationToken);
        }

        public async Task CloneRepository(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            await HandleLibGit2SharpExceptions(async ct => await inner.CloneRepository(credential, ct),
                "Unable to clone repository.", cancellationToken);
        }

        /// <summary>
        /// Works in two phases: exceptions thrown during the action, then status errors left in the
        /// lists. With status errors ["e1 on refs/heads/a", "e2 on refs/heads/b"] and remote
        /// messages ["m1", "m2"], the result is "Remote repository returned an error: e1 on
        /// refs/heads/a with messages: m1", a newline, then "m2". Only the first status error is
        /// used.
        /// </summary>
        private async Task HandleLibGit2SharpExceptions(Func<CancellationToken, Task> action, string defaultErrorMessage,
            CancellationToken cancellationToken, List<string>? statusErrorList = null, List<string>? remoteMessageList = null)
        {
            try
            {
                await action(cancellationToken);
            }
            catch (LibGit2SharpException libGitException)
            {
                // Only LibGit2SharpException is translated; any other exception type propagates as
                // it was thrown.
                throw DomainExceptionForLibGitException(libGitException, defaultErrorMessage);
            }

            // Reached only after the action completed without throwing; non-push callers pass no
            // lists and return here.
            if (statusErrorList != null && statusErrorList.Any())
            {
                var statusError = statusErrorList.First();
                if (remoteMessageList != null && remoteMessageList.Any())
                {
                    var remoteMessages = string.Join(Environment.NewLine, remoteMessageList.Select(RemoteMessageProcessor.SanitizeMessage));
                    throw DomainExceptionForStatusError($"{statusError} with messages: {remoteMessages}");
                }

                throw DomainExceptionForStatusError(statusError);
            }
        }
        /// <summary>
        /// Generic overload for calls that return a value: it does no status-error check, and every
        /// caller gets the fixed fallback "Unable to load to remote.".
        /// </summary>
        private async Task<T> HandleLibGit2SharpExceptions<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
        {
            try
            {
                return await action(cancellationToken);
            }
            catch (LibGit2SharpException libGitException)
            {
                throw DomainExceptionForLibGitException(libGitException, "Unable to load to remote.");
            }
        }

        private DomainException DomainExceptionForLibGitException(LibGit2SharpException libGitException, string defaultMessage)
        {
            var innerMessage = libGitException.Message;
            // For example, an exception whose message is "   " becomes "Remote repository returned
            // an error: Unable to clone repository." when CloneRepository passes that default.
            if (string.IsNullOrWhiteSpace(innerMessage) || innerMessage == DefaultLibGitExceptionMessage)
            {
                logger.Error(libGitException, "Encountered an unhelpful LibGit2SharpException exception. Returning this to the consumer instead: '{DefaultMessage:l}'.", defaultMessage);
                innerMessage = defaultMessage;
            }

            // The library exception is kept as the inner exception, so its details stay available
            // after the message is replaced.
            return new DomainException(FormattedErrorMessage(innerMessage), libGitException);
        }

        private DomainException DomainExceptionForStatusError(string statusErrorMessage)
        {
            // Has no inner exception because status errors come from push callbacks, not from a
            // thrown exception.
            return new DomainException(FormattedErrorMessage(statusErrorMessage));
        }

        private static string FormattedErrorMessage(string innerMessage)
        {
            return $"Remote repository returned an error: {innerMessage}";
        }
    }
}
