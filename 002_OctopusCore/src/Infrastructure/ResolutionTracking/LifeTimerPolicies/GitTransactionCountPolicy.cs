/*
 * Counts tracked objects whose target is a Git document transaction and writes one warning when
 * the count exceeds 100; at 100 or fewer nothing is logged. The policy keeps no state, so the
 * warning repeats on every run while the count stays high.
 */
using Octopus.Core.Git.Transactions;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

internal class GitTransactionCountPolicy : ILifeTimerPolicy
{
    const int WarnIfMoreThan = 100;
    readonly ILogger logger;

    public GitTransactionCountPolicy(ILogger logger)
    {
        this.logger = logger;
    }

    public async Task Execute(LifetimeTrackedObject[] lifeTimers, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        var activeTransactionCount = lifeTimers.Where(lt => lt.Target is IGitDocumentTransaction).ToArray().Length;

        if (activeTransactionCount <= WarnIfMoreThan)
        {
            return;
        }

        logger.Warning("There are currently {ActiveTransactionCount} active Git transactions.", activeTransactionCount);
    }
}
