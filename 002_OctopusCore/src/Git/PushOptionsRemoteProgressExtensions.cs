using System.Runtime.CompilerServices;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;

namespace Octopus.Core.Git;

/// <summary>
/// The push options' handler for the text lines the remote sends while a push runs
/// ("remote: ..."), which RepositoryCallbackExtensionMethods chains. The LibGit2Sharp served here
/// (0.32.0) has no such member on PushOptions: its push callbacks carry only counts
/// (OnPushTransferProgress, OnPackBuilderProgress), never the remote's text, so the handler is kept
/// beside the options object and the library does not call it. The remote messages then stay empty,
/// as they do when the progress messages feature toggle is on, and push errors carry the status
/// errors alone.
/// </summary>
public static class PushOptionsRemoteProgressExtensions
{
    static readonly ConditionalWeakTable<PushOptions, ProgressHandler> RemoteProgressHandlers = new();

    extension(PushOptions options)
    {
        public ProgressHandler? OnPushRemoteProgress
        {
            get => RemoteProgressHandlers.TryGetValue(options, out var handler) ? handler : null;
            set
            {
                if (value is null)
                    RemoteProgressHandlers.Remove(options);
                else
                    RemoteProgressHandlers.AddOrUpdate(options, value);
            }
        }
    }
}
