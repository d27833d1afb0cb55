using Autofac;
using Octopus.CoreUtilities;
using System;
using Octopus.Core.Features.Tags;

namespace CalvaDor.Web.Mapping
{
    /// <summary>
    /// Builds a mapping (see: <see cref="ResourceMappingBuilder{TResource, TModel}"/>).
    /// </summary>
    public interface IResourceMappingBuilder
    {
        /// <summary>
        /// Determines whether the mapping has already been declared
        /// </summary>
        bool SubTypeHasBeenIncluded(Type derivedResourceType, Type derivedModelType);

        /// <summary>
        /// Configures the builder to generate a mapping that consists of both mappings to a derived class,
        /// and the base class.
        /// </summary>
        ResourceMappingBuilder<TDerivedResource, TDerivedModel> InheritFrom<TDerivedResource, TDerivedModel>()
            where TDerivedResource : class where TDerivedModel : class;

        /// <summary>
        /// Generates the <see cref="IResourceMapping"/>.
        /// </summary>
        IResourceMapping Build();
    }
}
