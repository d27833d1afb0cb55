/*
 * Maps feeds with Name, FeedType and SpaceId columns and caps IDs at 210 characters. It rejects a
 * second feed with the same name in one space and shows a user-facing message.
 */
using Octopus.Core.RelationalStorage;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Feed
{
    public class FeedMap : DocumentMap<Feed>
    {
        public FeedMap()
        {
            IdColumn.MaxLength = 210;
            Column(m => m.Name);
            Column(m => m.FeedType);
            Column(m => m.SpaceId);

            Unique("FeedUniqueNamePerSpace", new[] { "Name", "SpaceId" }, "A feed with this name already exists. Please choose a different name.");
        }
    }
}
