using System;
using Octopus.Data;

namespace CalvaDor.Web.Mapping
{
    /// <summary>
    /// Converts a model instance to a resource (and vice-versa) by using mapping definitions
    /// declared by the <see cref="IResourceMappings"/> type.
    /// </summary>
    public interface IResourceMapper
    {
        /// <summary>
        /// Copies the resource's mapped values onto a model that already exists.
        /// </summary>
        void ApplyToExisting<TModel>(object resource, TModel model);
        TModel ApplyToNew<TModel>(object resource);

        /// <summary>
        /// Creates a new model of the specified type and applies the mappings relative to the supplied resource.
        /// </summary>
        object ApplyToNew(object resource, Type modelType);
        /// <summary>
        /// Detailed mode is the default.
        /// </summary>
        TResource ConvertTo<TResource>(object model, ResourceMapperMode mode = ResourceMapperMode.Detailed);
        object ConvertTo(object model, Type resourceType, ResourceMapperMode mode = ResourceMapperMode.Detailed);
    }
}
