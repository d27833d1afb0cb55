using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Variables
{
    public static class SnapshotVariablesCommonActions
    {
        public static async Task RemoveOrphanedProjectVariableSnapshots(IOctopusQueryExecutor queryExecutor, string variableSetSnapshotId,
            CancellationToken cancellationToken)
        {
            var transaction = queryExecutor.AsUserWithAllPermissions();

            var referencingReleases = await transaction.Query<Release>().Where(x => x.ProjectVariableSetSnapshotId == variableSetSnapshotId).CountAsync(cancellationToken);
            var referencingRunbookSnapshots = await transaction.Query<RunbookSnapshot>().Where(r => r.FrozenProjectVariableSetId == variableSetSnapshotId).CountAsync(cancellationToken);

            var totalReferencing = referencingReleases + referencingRunbookSnapshots;
            // A count of 1 is taken to be the caller's own release or runbook snapshot, so the
            // snapshot is deleted when at most that one still points at it.
            if (totalReferencing <= 1)
            {
                await transaction.DeleteAsync<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(variableSetSnapshotId), cancellationToken);
            }
        }

        public static async Task RemoveOrphanedLibraryVariableSnapshots(IOctopusQueryExecutor queryExecutor, IEnumerable<string> librarySetIds, CancellationToken cancellationToken)
        {
            var transaction = queryExecutor.AsUserWithAllPermissions();

            // Each id is checked and deleted on its own. A failure part way through leaves the
            // earlier deletions in place.
            foreach (var setId in librarySetIds)
            {
                // Take total references of 1, because we don't mind abundant snapshots, as they may not have been necessary anyway, but we do need
                // to make sure they are deleted or else the sweeper will SoftDelete them, and if we overwrite those, the variables will never get cleaned up causing a bad leak
                var relatedDocumentCount = await transaction.DbContext.Database.ExecuteScalarAsync<int>(
                    "SELECT COUNT (*) FROM [RelatedDocument] WHERE [RelatedDocumentId] = @setId AND [Table] IN @tables",
                    cancellationToken,
                    new CommandParameterValues
                    {
                        {"setId", setId},
                        {"tables", new[] { "RunbookSnapshot", "Release" }}
                    });
                // Both release and runbook snapshot links are counted through the RelatedDocument
                // table rather than by querying each document type, as the project variant does.
                if (relatedDocumentCount <= 1)
                {
                    await transaction.DeleteAsync<LibraryVariables, VariableSetIdentifier>(new VariableSetDatabaseId(setId), cancellationToken);
                }
            }
        }
    }
}
