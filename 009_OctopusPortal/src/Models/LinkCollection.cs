/*
 * Holds a resource's links as name-to-URL pairs; the public constructor seeds the Self entry, and
 * as this is a Dictionary, adding a name that already exists throws.
 */
using System.Collections.Generic;

namespace Octopus.Portal.Models
{
    public class LinkCollection : Dictionary<string, string>
    {
        [System.Obsolete("Serialization only")]
        public LinkCollection() { }

        public LinkCollection(string self)
        {
            Add("Self", self);
        }

        public string Self
        {
            get
            {
                // A missing Self entry, possible for collections created by the serializer
                // constructor, throws IndexOutOfRangeException instead of returning null.
                if(!ContainsKey("Self"))
                    throw new System.IndexOutOfRangeException("A link named 'Self' does not exist in this collection");

                return this["Self"];
            }
        }
    }
}
