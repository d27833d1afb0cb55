/*
 * Applies the base duration checks to Git document transactions, using the default 15 second, 5
 * minute and 1 minute thresholds unchanged.
 */
using NodaTime;
using Octopus.Core.Git.Transactions;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

internal class GitTransactionDurationPolicy : BaseDurationPolicy<IGitDocumentTransaction>
{
    public GitTransactionDurationPolicy(IClock clock, ILogger logger) : base(clock, logger)
    {
    }
}
