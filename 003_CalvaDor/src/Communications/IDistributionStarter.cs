/*
 * Contract for a component that can be started and later stopped.
 */
namespace CalvaDor.Communications
{
    public interface IDistributionStarter
    {
        void Start();
        void Stop();
    }

}
