/*
 * Reorders all static environments so that each one's sort order equals its position in the
 * command's id list. Every stored environment must appear in that list, or a DomainException stops
 * the command. Only environments whose sort order actually changes are written back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Environments;

public class SortEnvironmentsCommandHandler : IHandleCommand<SortEnvironmentsCommand, SortEnvironmentsResponse>
{
    readonly IDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore;

    public SortEnvironmentsCommandHandler(IDocumentStore<StaticDeploymentEnvironment, string> environmentDocumentStore)
    {
        this.environmentDocumentStore = environmentDocumentStore;
    }

    public async Task<SortEnvironmentsResponse> Handle(SortEnvironmentsCommand command, CancellationToken cancellationToken)
    {
        var environmentIds = command.EnvironmentIds.Select(e => e.Value).ToArray();
        
        // Every static environment is loaded with all permissions, so the check below covers
        // environments the caller might not otherwise see.
        var environments = await environmentDocumentStore.AsUserWithAllPermissions().Query().ToArrayAsync(cancellationToken);
        foreach (var environment in environments)
        {
            // The position in the list is the new sort order. For example, ids [B, A, C] give B 0,
            // A 1 and C 2. Ids in the list that match no stored environment are ignored, and a
            // duplicated id takes its first position.
            var sortOrder = Array.IndexOf(environmentIds, environment.Id);
            if (sortOrder < 0)
            {
                // Environments earlier in the loop may already have been passed to Update when
                // this is thrown.
                throw new DomainException("The sort order for one or more environments was not specified; an item may have been added recently by another user. Please try again.");
            }

            // Unchanged environments are skipped, so resending the same order writes nothing.
            if (environment.SortOrder == sortOrder)
            {
                continue;
            }

            environment.ChangeSortOrder(sortOrder);
            await environmentDocumentStore.Update(environment, cancellationToken);
        }

        return new SortEnvironmentsResponse();
    }
}
