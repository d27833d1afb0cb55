/*
 * Typed list of API resources, marked with XmlRoot so XML serialization writes the root element as
 * "Resources".
 */
using System.Collections.Generic;
using System.Web;
using System.Xml.Serialization;

namespace Octopus.Portal.Models
{
    [XmlRoot("Resources", Namespace = "http://schemas.vendor.example/product/api/v3")]
    public class ResourceCollection<TResource> : List<TResource> where TResource : IResource
    {
        public ResourceCollection() { }

        /// <summary>
        /// Adds the given items in order, so the list holds them as the sequence gave them.
        /// </summary>
        public ResourceCollection(IEnumerable<TResource> resources)
        {
            AddRange(resources);
        }
    }
}
