/*
 * Maps Space documents with the Spaces id prefix, a length-capped name, and flags for a stopped
 * task queue and the default space.
 */
using Nevermore.Mapping;
using System.Linq.Expressions;
using DocumentFieldKeys = Octopus.Core.Support.Spaces.DocumentFieldKeys;

namespace Octopus.Core.Model.Spaces
{
    public class SpaceMap : DocumentMap<Space>
    {
        public SpaceMap()
        {
            IdPrefix = "Spaces";

            Column(m => m.Name).WithMaxLength(DocumentFieldKeys.NameMaxLength);
            Column(m => m.TaskQueueStopped);
            Column(m => m.IsDefault);

            // Space names are unique across the whole store, because no other column is part of
            // this rule.
            Unique("SpaceNameUnique", "Name", "A space with this name already exists. Please choose a different name.");
        }
    }
}
