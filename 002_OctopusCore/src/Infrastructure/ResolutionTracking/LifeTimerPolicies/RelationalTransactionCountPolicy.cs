/*
 * Counts tracked database context providers and writes one warning when more than 100 exist. It
 * keeps no state, so every run over the limit warns again.
 */
using Octopus.Core.Persistence.Database;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

internal class RelationalTransactionCountPolicy : ILifeTimerPolicy
{
    const int WarnIfMoreThan = 100;
    readonly ILogger logger;

    public RelationalTransactionCountPolicy(ILogger logger)
    {
        this.logger = logger;
    }

    public async Task Execute(LifetimeTrackedObject[] lifeTimers, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        // The property pattern counts a provider only while its CachedDbContext is non-null;
        // providers with a null CachedDbContext are ignored.
        var activeTransactionCount = lifeTimers.Where(lt =>
                lt.Target is ICachedOctopusDbContextProvider { CachedDbContext: not null })
            .ToArray().Length;

        if (activeTransactionCount <= WarnIfMoreThan)
        {
            return;
        }

        logger.Warning("There are currently {ActiveTransactionCount} active SQL transactions.", activeTransactionCount);
    }
}
