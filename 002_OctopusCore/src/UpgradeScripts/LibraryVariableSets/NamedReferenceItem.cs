/*
 * A reference to an item by Id, with a display name and a flag for showing both, plus a list type
 * for such references. The copy constructor copies the item references into a new list, so both
 * lists share the same item objects.
 */
using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class NamedReferenceItem
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool DisplayIdAndName { get; set; }
    }

    public class NamedReferenceItemCollection : List<NamedReferenceItem>
    {
        public NamedReferenceItemCollection()
        {
        }

        public NamedReferenceItemCollection(NamedReferenceItemCollection items) : base(items)
        {
        }
    }
}
