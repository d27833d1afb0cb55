/*
 * Applies the shared duration policy base to relational transaction providers, passing the clock
 * and logger through unchanged.
 */
using NodaTime;
using Octopus.Core.Persistence.Database;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

class RelationalTransactionDurationPolicy : BaseDurationPolicy<IRelationalTransactionProvider>
{
    public RelationalTransactionDurationPolicy(IClock clock, ILogger logger)
        : base(clock, logger)
    {
    }
}
