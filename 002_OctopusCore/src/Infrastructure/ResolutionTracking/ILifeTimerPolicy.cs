/*
 * Applies a policy asynchronously to an array of lifetime-tracked objects.
 */
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.ResolutionTracking
{
    public interface ILifeTimerPolicy
    {
        Task Execute(LifetimeTrackedObject[] lifeTimers, System.Threading.CancellationToken cancellationToken);
    }
}
