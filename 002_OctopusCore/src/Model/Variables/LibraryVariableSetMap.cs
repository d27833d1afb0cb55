/*
 * Maps library variable sets to storage columns and lets VariableSetId be null and up to 150
 * characters long. It rejects a second set with the same name in one space, using the given
 * message.
 */
using Nevermore.Mapping;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.Variables
{
    public class LibraryVariableSetMap : DocumentMap<LibraryVariableSet>
    {
        public LibraryVariableSetMap()
        {
            Column(m => m.Name);
            Column(m => m.VariableSetId).WithMaxLength(150).Nullable();
            Column(m => m.ContentType);
            Column(m => m.SpaceId);
            Unique("LibraryVariableSetNameUniquePerSpace", new[] { "Name", "SpaceId" },
                "A library variable set or script module with this name already exists. Please choose a different name.");
        }
    }
}
