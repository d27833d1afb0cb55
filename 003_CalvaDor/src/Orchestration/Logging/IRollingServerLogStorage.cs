using Octopus.Core.Model.Logging;

namespace CalvaDor.Orchestration.Logging
{
    /// <summary>
    /// The server log storage that rolls (archives) a task's log file before appending to it; the
    /// rolling appender writes through it.
    /// </summary>
    public interface IRollingServerLogStorage : IServerLogStorage
    {
    }
}
