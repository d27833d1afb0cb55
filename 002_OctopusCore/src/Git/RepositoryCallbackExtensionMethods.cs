/*
 * Chains extra push callbacks onto LibGit2Sharp PushOptions. The new handler runs first, then any
 * handler already set, so nothing is replaced.
 */
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace Octopus.Core.Git;

public static class RepositoryCallbackExtensionMethods
{
    public static void DecorateOnPushStatusError(this PushOptions options, PushStatusErrorHandler pushStatusErrorHandler)
    {
        // The current handler is captured before it is reassigned so the wrapper can still call
        // it.
        var nextOnPushStatusErrorHandler = options.OnPushStatusError;

        options.OnPushStatusError = error =>
        {
            pushStatusErrorHandler(error);
            nextOnPushStatusErrorHandler?.Invoke(error);
        };
    }

    public static void DecorateProgressHandler(this PushOptions options, ProgressHandler progressHandler)
    {
        var nextProgressHandler = options.OnPushRemoteProgress;

        options.OnPushRemoteProgress = progressMessage =>
        {
            progressHandler(progressMessage);
            // With no earlier handler this returns true and the push continues. Otherwise the
            // earlier handler's answer decides.
            return nextProgressHandler?.Invoke(progressMessage) ?? true;
        };
    }
}
