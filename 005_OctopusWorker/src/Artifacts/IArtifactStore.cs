/*
 * Contract for saving a named stream of artifact content for the current task.
 */
using Halibut;

namespace Octopus.Worker.Artifacts
{
    public interface IArtifactStore
    {
        void Save(string path, DataStream dataStream);
    }
}
