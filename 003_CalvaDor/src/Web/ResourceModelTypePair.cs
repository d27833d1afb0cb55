/*
 * Pairs a resource type with a model type and gives the pair value equality, so two pairs holding
 * the same two types compare equal and hash alike.
 */
using System;
using System.Collections.Concurrent;
using Octopus.Core.Extensions;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;

namespace CalvaDor.Web
{
    /// <summary>
    /// Generic shorthand that fills in both types from its type arguments.
    /// </summary>
    public class ResourceModelTypePair<TResource, TModel>  : ResourceModelTypePair
    {
        public ResourceModelTypePair() : base(typeof(TResource), typeof(TModel))
        {
        }
    }

    // This class represents a marker type for Model types that also include a Resource
    // (rather than just a DTO or messaging object).
    public class ResourceModelTypePair : IEquatable<ResourceModelTypePair>
    {
        public ResourceModelTypePair(Type resourceType, Type modelType)
        {
            ResourceType = resourceType;
            ModelType = modelType;
        }

        public Type ResourceType { get; }
        public Type ModelType { get; }

        public bool Equals(ResourceModelTypePair? other)
        {
            return other is not null && other.ResourceType == ResourceType && other.ModelType == ModelType;
        }

        public override bool Equals(object? obj)
        {
            if (obj is null) return false;
            // Requires the runtime type to be exactly ResourceModelTypePair, so an instance of the
            // generic subclass returns false here even though the typed Equals accepts it.
            if (obj.GetType() != typeof(ResourceModelTypePair)) return false;

            return Equals((ResourceModelTypePair)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiplication by 397 wrap on overflow instead of throwing.
                return (ResourceType.GetHashCode() * 397) ^ ModelType.GetHashCode();
            }
        }
    }
}
