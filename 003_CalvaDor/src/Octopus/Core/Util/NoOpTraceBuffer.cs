// The project's no-op trace buffer, written from its callers (ScheduledJobsModule and ScheduledJobsJobsModule): one shared instance that records nothing.
namespace Octopus.Core.Util
{
    /// <summary>
    /// A trace buffer that drops every message; the scheduled job modules register its single
    /// instance for the whole container.
    /// </summary>
    public sealed class NoOpTraceBuffer : ITraceBuffer
    {
        public static readonly NoOpTraceBuffer Instance = new();

        NoOpTraceBuffer()
        {
        }

        public void Trace(string messageFormat, params object[] args)
        {
        }
    }
}
