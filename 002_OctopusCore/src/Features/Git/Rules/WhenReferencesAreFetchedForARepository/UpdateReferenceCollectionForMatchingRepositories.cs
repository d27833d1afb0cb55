/*
 * Handles ReferencesFetchedForGitRepositoryEvent through the mediator. Handle only awaits an
 * already completed task, so receiving the event changes no state and returns at once.
 */
using Octopus.Core.Features.Git.Rules.WhenReferencesAreFetchedForARepository.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Git.Rules.WhenReferencesAreFetchedForARepository;

public class UpdateReferenceCollectionForMatchingRepositories : IEventuallyHandleEvent<ReferencesFetchedForGitRepositoryEvent>
{
    public async Task Handle(ReferencesFetchedForGitRepositoryEvent e, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
    }
}
