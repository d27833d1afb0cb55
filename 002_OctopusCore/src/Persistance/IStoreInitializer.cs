/*
 * Start and stop hooks for the persistence store, with no arguments.
 */
namespace Octopus.Core.Persistance
{
    public interface IStoreInitializer
    {
        void Initialize();
        void Stop();
    }
}
