/*
 * Contract for a distribution that exposes one parameterless Reconfigure call.
 */
using CalvaDor.Communications;

namespace CalvaDor.Orchestration
{
    public interface IDistribution
    {
        void Reconfigure();
    }
}
