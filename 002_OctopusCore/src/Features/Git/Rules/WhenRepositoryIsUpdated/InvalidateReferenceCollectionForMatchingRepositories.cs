/*
 * Handles GitRepositoryUpdatedEvent through the mediator. Handle only awaits an already completed
 * task, so the event causes no change and returns immediately.
 */
using Octopus.Core.Features.Git.Rules.WhenRepositoryIsUpdated.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Git.Rules.WhenRepositoryIsUpdated;

public class InvalidateReferenceCollectionForMatchingRepositories : IEventuallyHandleEvent<GitRepositoryUpdatedEvent>
{
    public async Task Handle(GitRepositoryUpdatedEvent e, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
