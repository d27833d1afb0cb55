/*
 * Contract that processes events from a nullable previous-pass auto-id up to a required upper
 * auto-id.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments;

public interface IProcessEvents
{
    Task ProcessEvents(long? lastPassEventAutoId, long upToEventAutoId, ITaskLog taskLog,
        CancellationToken cancellationToken);
}
