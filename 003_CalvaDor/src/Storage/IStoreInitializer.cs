/*
 * Contract to initialize a store, wait for its indexes, and stop it.
 */
namespace CalvaDor.Storage
{
    public interface IStoreInitializer
    {
        void Initialize();

        void WaitForIndexes();

        void Stop();
    }
}
