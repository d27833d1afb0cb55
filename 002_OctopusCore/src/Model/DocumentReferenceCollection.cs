/*
 * A set of document ids compared without regard to case, so "Projects-1" and "projects-1" count as
 * one entry. ReplaceAll clears the set first and treats null as empty. Clone copies the entries
 * into a new set with the same comparer.
 */
using System.Collections;
using System.Collections.Generic;

namespace Octopus.Core.Model
{
    public class DocumentReferenceCollection : HashSet<string>
    {
        public DocumentReferenceCollection() : base(System.StringComparer.OrdinalIgnoreCase)
        {
        }

        public DocumentReferenceCollection(IEnumerable<string> values) : this()
        {
            ReplaceAll(values);
        }

        public void ReplaceAll(IEnumerable<string> newItems)
        {
            Clear();

            if (newItems == null)
            {
                return;
            }

            foreach (var item in newItems)
            {
                Add(item);
            }
        }

        public DocumentReferenceCollection Clone()
        {
            return new DocumentReferenceCollection(this);
        }
    }
}
