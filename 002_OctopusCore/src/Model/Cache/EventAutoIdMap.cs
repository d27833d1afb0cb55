/*
 * Projection mapping that reads only the AutoId column from query results.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.Cache
{
    public class EventAutoIdMap : DocumentMap<EventAutoId>
    {
        public EventAutoIdMap()
        {
            IsProjection = true;
            Column(_ => _.AutoId);
        }
    }
}
