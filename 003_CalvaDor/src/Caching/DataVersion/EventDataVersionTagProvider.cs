/*
 * Produces a data-version tag equal to the highest event AutoId as a string, so any newly recorded
 * event changes the tag. When the space partition yields a space id, only events in that space
 * plus system-level events are considered. With no id or an empty one, all events are queried.
 * Queries run with all permissions, and an empty event table gives an empty string.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace CalvaDor.Caching.DataVersion
{
    /// <summary>
    /// Provides a data version based on the latest event.
    /// </summary>
    public class EventDataVersionTagProvider : IDataVersionTagProvider
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly Lazy<ISpacePartition> spacePartition;

        public EventDataVersionTagProvider(Lazy<ISpacePartition> spacePartition, IOctopusQueryExecutor queryExecutor)
        {
            this.spacePartition = spacePartition;
            this.queryExecutor = queryExecutor;
        }

        // this is virtual for testing purpose
        public virtual string GetDataVersionTag()
            => (spacePartition.Value.GetSpaceIdOrNull<Event>() is not { } spaceId || string.IsNullOrEmpty(spaceId.Value)
                    ? queryExecutor.AsUserWithAllPermissions().Query<Event>()
                    : queryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId).AddSystem()).Query<Event>())
                .OrderByDescending(e => e.AutoId)
                .Select(e => (long?)e.AutoId)
                .FirstOrDefault()
                ?.ToString() ?? string.Empty;
    }
}
