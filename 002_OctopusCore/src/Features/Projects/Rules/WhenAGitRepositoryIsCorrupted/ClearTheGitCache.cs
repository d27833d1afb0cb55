/*
 * Flushes the raw Git repository cache when a corrupted-Git-cache event arrives, through a handler
 * interface named for handling the event on every node.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Rules.WhenAGitRepositoryIsCorrupted.MessageContracts;
using Octopus.Core.Git.Repositories;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Projects.Rules.WhenAGitRepositoryIsCorrupted
{
    public class ClearTheGitCache : IEventuallyHandleEventOnEveryNode<GitCacheIsCorruptedEvent>
    {

        private readonly IRawGitRepositoryCache cache;
        
        public ClearTheGitCache(IRawGitRepositoryCache cache)
        {
            this.cache = cache;
        }

        public async Task Handle(GitCacheIsCorruptedEvent e, CancellationToken cancellationToken)
        {
            cache.Flush();
            // Flush is synchronous, so awaiting an already completed task only satisfies the async
            // signature.
            await Task.CompletedTask;
        }
    }
}
