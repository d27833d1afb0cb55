/*
 * Declares event processing over an auto-id range whose lower bound may be null but whose upper
 * bound is required.
 */
using CalvaDor.Database;

namespace CalvaDor.Schedules.AutoDeployments
{
    public interface IProcessEvents
    {
        void ProcessEvents(long? lastPassEventAutoId, long upToEventAutoId);
    }
}
