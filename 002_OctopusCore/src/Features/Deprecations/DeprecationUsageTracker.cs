/*
 * Counts how often each deprecation is used by keeping one DeprecationUsage document per id. Each
 * call runs in its own unit of work and reads the document through the system-runner view of the
 * store. It then either creates the document with its first increment or increments the existing
 * one and updates it.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Deprecations;

public class DeprecationUsageTracker : IDeprecationUsageTracker
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public DeprecationUsageTracker(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task TrackUsage(DeprecationUsageId id, CancellationToken cancellationToken)
    {
        // Any exception from the unit of work ends in the empty catch below, so
        // Deprecation.Enforce carries on after a failed count.
        try
        {
            await unitOfWorkExecutor.Execute<IDocumentStore<DeprecationUsage, DeprecationUsageId>>(async (deprecationUsageDocumentStore, ct) =>
            {
                var systemDocumentStore = deprecationUsageDocumentStore.AsSystemRunner();
                
                var deprecationUsage = await systemDocumentStore.GetOrNullAsync(id, ct);
                if (deprecationUsage == null)
                {
                    // For a first use, the new document is incremented before Add, so its first
                    // save already counts this call.
                    deprecationUsage = new DeprecationUsage(id);
                    deprecationUsage.IncrementUsage();
                    await systemDocumentStore.Add(deprecationUsage, ct);
                }
                else
                {
                    deprecationUsage.IncrementUsage();
                    await systemDocumentStore.Update(deprecationUsage, ct);
                }
            }, cancellationToken, nameof(TrackUsage));
        }
        catch
        {
            //This is meant to swallow any exceptions related to updating usage of deprecating items
        }
    }
}
