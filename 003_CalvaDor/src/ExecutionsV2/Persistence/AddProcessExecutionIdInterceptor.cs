/*
 * Before every save, sync or async, stamps the context's current process execution id onto each
 * newly added tracked entity whose model declares a property with that name. Both overrides call
 * the same routine and return the incoming result unchanged, so the save goes ahead as normal.
 * Nothing happens for other context types or when no id is set.
 */
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace CalvaDor.ExecutionsV2.Persistence;

[UsedImplicitly]
public class AddProcessExecutionIdInterceptor : SaveChangesInterceptor
{
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        LinkProcessExecutionIdToAddedEntities(eventData);

        return result;
    }

    public override async ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result,
        CancellationToken cancellationToken = new CancellationToken())
    {
        await Task.CompletedTask;
        LinkProcessExecutionIdToAddedEntities(eventData);

        return result;
    }

    static void LinkProcessExecutionIdToAddedEntities(DbContextEventData eventData)
    {
        if (eventData.Context is not ExecutionsDbContext dbContext) return;
        if (dbContext.ProcessExecutionId is null) return;

        foreach (var entry in dbContext.ChangeTracker.Entries())
        {
            LinkProcessExecutionIdToAddedEntity(entry, dbContext);
        }
    }

    static void LinkProcessExecutionIdToAddedEntity(EntityEntry entry, ExecutionsDbContext context)
    {
        // Only inserts are stamped; modified or unchanged rows keep whatever id they already hold.
        if (entry.State != EntityState.Added) return;

        if (entry.Metadata.FindProperty(nameof(ExecutionsDbContext.ProcessExecutionId)) != null)
        {
            entry.Property(nameof(ExecutionsDbContext.ProcessExecutionId)).CurrentValue = context.ProcessExecutionId;
        }
    }
}
