/*
 * Saves a Halibut data stream under a path, optionally tagged with a log correlation id.
 */
using Halibut;

namespace CalvaDor.Orchestration.Targets.Artifacts
{
    public interface IArtifactStore
    {
        void Save(string path, DataStream dataStream, string logCorrelationId = null);
    }
}
