using System;
using System.Collections.Generic;
using Autofac;
using Octopus.Data;

namespace CalvaDor.Web.Mapping
{
    /// <summary>
    /// Defines the mapping between a resource and model type (which can be in either direction).
    /// </summary>
    public interface IResourceMapping
    {
        Type ResourceType { get; }
        Type ModelType { get; }
        /// <summary>
        /// Property mappings in both directions, with hooks that run after each side is mapped.
        /// </summary>
        IReadOnlyList<PropertyMapping> Mappings { get; }
        /// <summary>
        /// Subtype pairs that share this mapping.
        /// </summary>
        ISet<ResourceModelTypePair> IncludedSubTypes { get; }
        void AfterMapToResource(object model, object resource, ILifetimeScope scope);
        void AfterMapToModel(object model, object resource, ILifetimeScope scope);
    }
}
