/*
 * Maps resources onto new or existing models, and models to resources with a mode defaulting to
 * RetainPrivateData.
 */
using Octopus.Data;

namespace CalvaDor.Web
{
    public interface IResourceMapper
    {
        void ApplyToExisting<TModel>(object resource, TModel model);
        TModel ApplyToNew<TModel>(object resource);
        TResource ConvertTo<TResource>(object model, ResourceMapperMode mode=ResourceMapperMode.RetainPrivateData);
    }
}
