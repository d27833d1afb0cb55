/*
 * Serializer GitChangeTracker uses to compare snapshots: TypeNameHandling.Auto writes type names
 * where runtime and declared types differ, and ReferenceLoopHandling.Ignore skips cyclic
 * references instead of throwing.
 */
using Newtonsoft.Json;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Serialization.Json;

namespace Octopus.Core.Persistence.ChangeTracking.Git
{
    public class GitChangeTrackerSerializer : OctopusJsonSerializer
    {
        public GitChangeTrackerSerializer() : base(
            new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            })
        { }
    }
}
