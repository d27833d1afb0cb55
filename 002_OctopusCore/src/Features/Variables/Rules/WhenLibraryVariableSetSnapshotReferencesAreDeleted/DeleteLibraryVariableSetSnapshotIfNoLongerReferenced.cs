/*
 * Deletes a library variable set snapshot from the database once nothing refers to it. It checks
 * RelatedDocument rows for the snapshot id, and only when none exist does it issue a direct delete
 * of the matching LibraryVariables row.
 */
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Features.Variables.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Variables.Rules.WhenLibraryVariableSetSnapshotReferencesAreDeleted;

[Endpoint("MessageBusEndpoint")]
public class DeleteLibraryVariableSetSnapshotIfNoLongerReferenced :
    IEventuallyHandleEvent<LibraryVariableSetSnapshotReferencesDeletedEvent>
{
    readonly IOctopusDbContextProvider dbContextProvider;

    public DeleteLibraryVariableSetSnapshotIfNoLongerReferenced(IOctopusDbContextProvider dbContextProvider)
    {
        this.dbContextProvider = dbContextProvider;
    }

    public async Task Handle(LibraryVariableSetSnapshotReferencesDeletedEvent e, CancellationToken cancellationToken)
    {
        var dbContext = await dbContextProvider.GetAsync(cancellationToken);

        // RelatedDocumentId is compared with the snapshot id in its legacy string form, while the
        // delete below compares the identifier directly. AnyAsync turns the query into a pure
        // existence check.
        var stillReferenced = await dbContext.Set<Model.RelatedDocuments.RelatedDocument>()
            .Where(rd => rd.RelatedDocumentId == e.LibraryVariableSetSnapshotId.ToLegacyStringId())
            .Select(rd => rd.Id)
            .AnyAsync(cancellationToken);

        if (stillReferenced)
        {
            return;
        }

        // ExecuteDeleteAsync runs the delete in the database without loading or tracking the
        // entity. If no row has this id, nothing is deleted and no error is raised.
        await dbContext.Set<LibraryVariables>()
            .Where(l => l.Id == e.LibraryVariableSetSnapshotId)
            .ExecuteDeleteAsync(cancellationToken);
    }
}
