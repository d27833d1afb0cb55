/*
 * Applies the shared duration policy base to units of work, passing the clock and logger through.
 */
using NodaTime;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Serilog;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

class UnitOfWorkDurationPolicy : BaseDurationPolicy<UnitOfWork>
{
    public UnitOfWorkDurationPolicy(IClock clock, ILogger logger)
        : base(clock, logger)
    {
    }
}
