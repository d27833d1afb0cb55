/*
 * Maps the log document for storage, making Format a nullable column of at most ten characters.
 */
using Nevermore.Mapping;
using Octopus.Core.Model.Logging;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Model.Logging
{
    public class ActivityLogMap : DocumentMap<ActivityLog>
    {
        public ActivityLogMap()
        {
            Column(m => m.Format).Nullable().WithMaxLength(10);
        }
    }
}
