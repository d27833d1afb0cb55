/*
 * Wraps the context factory so every created context carries a caller-supplied name, which the
 * context uses for diagnostics, and adds commit helpers. The helpers save pending changes before
 * committing the transaction that is already open on the context.
 */
using Microsoft.EntityFrameworkCore;

namespace Octopus.Core.Persistence.Database;

public static class OctopusDbContextExtensionMethods
{
    public static OctopusDbContext CreateDbContext(this IDbContextFactory<OctopusDbContext> dbContextFactory,
        string name)
    {
        var dbContext = dbContextFactory.CreateDbContext();
        dbContext.SetName(name);
        return dbContext;
    }

    public static async Task<OctopusDbContext> CreateDbContextAsync(this IDbContextFactory<OctopusDbContext> dbContextFactory,
        string name, CancellationToken cancellationToken)
    {
        var dbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
        dbContext.SetName(name);
        return dbContext;
    }

    /// <summary>
    /// Saving first lets the context's own save run inside the caller's open transaction before it
    /// commits. If the save throws, the commit is skipped.
    /// </summary>
    public static void Commit(this OctopusDbContext dbContext)
    {
        dbContext.SaveChanges();
        dbContext.Database.CommitTransaction();
    }

    public static async Task CommitAsync(
        this OctopusDbContext dbContext,
        CancellationToken cancellationToken)
    {
        await dbContext.SaveChangesAsync(cancellationToken);
        await dbContext.Database.CommitTransactionAsync(cancellationToken);
    }
}
