/*
 * Registers any reference-type object for lifetime tracking.
 */
namespace Octopus.Core.Infrastructure.ResolutionTracking
{
    public interface IObjectLifetimeTracker
    {
        void Track<T>(T target) where T : class;
    }
}
