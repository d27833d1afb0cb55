using System.Collections.Generic;

namespace CalvaDor.Web.Mapping
{
    /// <summary>
    /// A registry of mappings between resource and model types.
    /// </summary>
    public interface IResourceMappings
    {
        /// <summary>
        /// Checks that the registered mappings are consistent.
        /// </summary>
        void ValidateMappings();
        /// <summary>
        /// Returns false when no mapping exists for the resource type.
        /// </summary>
        bool TryGetMappingsFor(System.Type resourceType, out IEnumerable<IResourceMapping> mappings);
    }
}
