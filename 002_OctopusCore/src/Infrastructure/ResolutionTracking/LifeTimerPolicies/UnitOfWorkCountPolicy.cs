/*
 * Logs a warning when the tracked objects include more than 100 units of work, for example at 101
 * but not at 100.
 */
using System.Linq;
using Serilog;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace Octopus.Core.Infrastructure.ResolutionTracking.LifeTimerPolicies;

class UnitOfWorkCountPolicy : ILifeTimerPolicy
{
    private readonly ILogger logger;
    private const int WarnIfMoreThan = 100;

    public UnitOfWorkCountPolicy(ILogger logger)
    {
        this.logger = logger;
    }

    public async Task Execute(LifetimeTrackedObject[] lifeTimers, CancellationToken cancellationToken)
    {
        // Awaiting a completed task keeps the method async while all of its work runs
        // synchronously.
        await Task.CompletedTask;

        var numberOfUnitsOfWork = lifeTimers.Where(lt => lt.Target is IUnitOfWork).ToArray().Length;
        if (numberOfUnitsOfWork > WarnIfMoreThan)
        {
            logger.Warning("There are currently {NumberOfUnitsOfWork} active units of work.", numberOfUnitsOfWork);
        }
    }
}
