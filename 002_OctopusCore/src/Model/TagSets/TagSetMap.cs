/*
 * Maps tag sets to storage with name, sort order and space columns, and requires each name to be
 * unique within a space.
 */
using Nevermore.Mapping;

namespace Octopus.Core.Model.TagSets
{
    public class TagSetMap : DocumentMap<TagSet>
    {
        public TagSetMap()
        {
            Column(m => m.Name);
            Column(m => m.SortOrder);
            Column(m => m.SpaceId);
            Unique("TagSetPerSpace", new[] { "Name", "SpaceId" }, "A tag set with this name already exists. Please choose a different name.");
        }
    }
}
