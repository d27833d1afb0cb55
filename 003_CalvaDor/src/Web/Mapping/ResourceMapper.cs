/*
 * Copies property values between persisted models and API resources in both directions, using
 * mappings looked up from IResourceMappings. ConvertTo builds a resource from a model, ApplyToNew
 * builds a model from a resource, and ApplyToExisting writes a resource onto a model the caller
 * already holds. Each path first picks a mapping by the runtime types of both objects and then
 * walks its property mappings. A class-typed property that has its own mapping is handled by
 * recursing into it; every other property goes through Assign. After the property loop, the
 * mapping's enrichers run with the lifetime scope held here.
 */
using System;
using System.Linq;
using Autofac;
using Nevermore;
using Octopus.Data.Model;
using Nevermore.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.HostServices.Mapping;

namespace CalvaDor.Web.Mapping
{
    public class ResourceMapper : IResourceMapper
    {
        /// <summary>
        /// Only passed on to each mapping's enrichers; the mapper resolves nothing from it itself.
        /// </summary>
        private readonly ILifetimeScope scope;
        /// <summary>
        /// Registry keyed by resource type; every lookup below goes through TryGetMappingsFor.
        /// </summary>
        private readonly IResourceMappings resourceMappingsProvider;

        public ResourceMapper(ILifetimeScope scope, IResourceMappings resourceMappingsProvider)
        {
            this.scope = scope;
            this.resourceMappingsProvider = resourceMappingsProvider;
        }

        public TResource ConvertTo<TResource>(object model, ResourceMapperMode mode = ResourceMapperMode.Detailed)
        {
            // Casts the untyped result, so a TResource that the created resource is not assignable
            // to fails with InvalidCastException.
            return (TResource)ConvertTo(model, typeof(TResource), mode);
        }

        public object ConvertTo(object model, Type resourceType, ResourceMapperMode mode = ResourceMapperMode.Detailed)
        {
            // A null model surfaces as ResourceNotFoundException, not ArgumentNullException.
            if (model == null)
            {
                throw new ResourceNotFoundException();
            }

            // The instance comes from the reverse mapping and may be a more specific resource
            // subtype than resourceType; Apply then looks the mapping up again from that
            // instance's actual type.
            var resource = CreateResource(model, resourceType);

            // Only Detailed mode copies properties flagged as detailed; any other mode skips
            // them.
            Apply(resource, model, mapping => ModelToResource(model, resource, mode == ResourceMapperMode.Detailed, mapping));
            return resource;
        }

        public void ApplyToExisting<TModel>(object resource, TModel model)
        {
            if (resource == null)
            {
                // A missing resource is an argument error, while a missing model is reported as
                // not found.
                throw new ArgumentNullException(nameof(resource));
            }

            if (model == null)
            {
                throw new ResourceNotFoundException();
            }

            Apply(resource, model, mapping => ResourceToExistingModel(resource, model, mapping));
        }

        object CreateModel(object resource, Type modelType)
        {
            // There is a complication here: we group those models which are mapped to resource types by resource type.
            // If we use that type to then create the model we mean to use to map to, we can get different model types back,
            // because of this aforementioned grouping. In order to rectify that, we need to reverse our resource to model
            // mapping check, to find whether there's an application subtype of that model.

            var resourceType = resource.GetType();
            // GetMapping may return a mapping registered on a base resource type, or one that
            // matches only through an included subtype.
            var resourceMapping = GetMapping(resourceType, modelType);
            if (resourceMapping.ResourceType != resourceType)
            {
                // When the mapping belongs to another resource type, an included pair whose
                // resource type is exactly this resource's type decides the model type; otherwise
                // the mapping's own model type is used.
                var applicationSubType = resourceMapping.IncludedSubTypes.FirstOrDefault(i => i.ResourceType == resourceType);
                if (applicationSubType != null)
                    return InstantiateModel(applicationSubType.ModelType);
            }

            return InstantiateModel(resourceMapping.ModelType);
        }

        static object InstantiateModel(Type modelType)
        {
            // Invoked with an empty argument array, so the constructor GetMappingConstructor
            // returns for modelType must take no parameters.
            return MappingConstructorAttribute.GetMappingConstructor(modelType).Invoke(new object[0]);
        }

        public TModel ApplyToNew<TModel>(object resource)
        {
            return (TModel)ApplyToNew(resource, typeof(TModel));
        }

        public object ApplyToNew(object resource, Type modelType)
        {
            // The model is created before Apply so the mapping can be resolved from both concrete
            // runtime types.
            var model = CreateModel(resource, modelType);

            Apply(resource, model, mapping => ResourceToNewModel(resource, model, mapping));
            return model;
        }

        object CreateResource(object model, Type resourceType)
        {
            var modelType = model.GetType();
            var mapping = GetReverseMapping(resourceType, modelType);
            if (mapping.ModelType != modelType)
            {
                // Example: the mapping found has model type Base, but the model is a Derived
                // listed in IncludedSubTypes; the resource type from the Derived pair is
                // instantiated instead.
                var applicationSubType = mapping.IncludedSubTypes.FirstOrDefault(i => i.ModelType == modelType);
                if (applicationSubType != null)
                    return Activator.CreateInstance(applicationSubType.ResourceType);
            }
            // Activator.CreateInstance needs a public parameterless constructor on the resource
            // type.
            return Activator.CreateInstance(mapping.ResourceType);
        }

        void Apply(object resource, object model, Action<IResourceMapping> mappingAction)
        {
            // Uses the runtime types rather than the types the caller asked for, so a derived
            // resource or model picks up its own mapping when one is registered.
            var mapping = GetMapping(resource.GetType(), model.GetType());

            mappingAction(mapping);
        }


        IResourceMapping GetMappingIfExists(Type resourceType, Type modelType)
        {
            // Unlike GetMapping, checks only the exact resource type and ignores included
            // subtypes. It returns null instead of throwing, and callers then fall back to a plain
            // Assign.
            if (!resourceMappingsProvider.TryGetMappingsFor(resourceType, out var mappings)) return null;
            return mappings.FirstOrDefault(m => modelType.IsAssignableFrom(m.ModelType));
        }

        // Return the most appropriate resource/model mapping for the supplied types
        IResourceMapping GetMapping(Type resourceType, Type modelType)
        {
            // Walks from the resource type up through its base classes, so a resource without its
            // own registration falls back to the nearest ancestor that has one.
            for (var type = resourceType; type != null; type = type.BaseType)
            {
                if (resourceMappingsProvider.TryGetMappingsFor(type, out var mappings))
                {
                    // A mapping matches when its model type, or any included subtype's model type,
                    // is modelType or derives from it; the first match in registration order wins.
                    var mapping = mappings.FirstOrDefault(
                                      t => modelType.IsAssignableFrom(t.ModelType) ||
                                           t.IncludedSubTypes.Any(i => modelType.IsAssignableFrom(i.ModelType)));
                    if (mapping != null)
                    {
                        return mapping;
                    }
                }
            }

            throw new ArgumentException("No mapping is defined for " + resourceType.Name + " -> " + modelType.FullName);
        }

        IResourceMapping GetReverseMapping(Type resourceType, Type modelType)
        {
            // When getting the reverse mapping, have to find the *first* mapping that accepts the model type, because
            // we don't have the asymmetry of creating from the resource type that we have when mapping from resource to model

            if (!resourceMappingsProvider.TryGetMappingsFor(resourceType, out var mappings))
                throw new ArgumentException("No mapping is defined for the resource type: " + resourceType.FullName);

            // The test is reversed here: the mapping's model type must be modelType or one of its
            // bases, so a Derived model can use a mapping declared for Base.
            var mainMapping = mappings.FirstOrDefault(t => t.ModelType.IsAssignableFrom(modelType));
            if (mainMapping == null)
                throw new ArgumentException("No reverse-mapping found for " + modelType.FullName + " -> " + resourceType.FullName);

            if (mainMapping.ModelType == modelType)
                return mainMapping;

            // Looks for an included pair naming exactly this model type whose resource type is
            // resourceType or derives from it. It then prefers the mapping registered under that
            // derived resource type.
            var inheritedMapping = mainMapping.IncludedSubTypes.FirstOrDefault(m => m.ModelType == modelType && resourceType.IsAssignableFrom(m.ResourceType));
            if (inheritedMapping != null && resourceMappingsProvider.TryGetMappingsFor(inheritedMapping.ResourceType, out var inheritedMappings))
            {
                var index = inheritedMappings.FirstOrDefault(m => m.ModelType == modelType);
                if (index != null)
                {
                    return index;
                }
            }

            // Falls back to the base mapping when there is no such pair, no registration for it,
            // or no entry with the exact model type.
            return mainMapping;
        }

        void ModelToResource(object model, object resource, bool detailed, IResourceMapping resourceMapping)
        {
            foreach (var mapping in resourceMapping.Mappings)
            {
                // Detailed-only properties are skipped in summary mode; the flag is passed down so
                // nested objects follow the same mode.
                if (mapping.IsDetailed && !detailed)
                    continue;

                if (!mapping.CanWriteResource) continue;
                if (mapping.IsNotReadable) continue;

                var resourceType = mapping.ResourceProperty.PropertyType;
                // A class-typed property with its own mapping is filled in place: the recursion
                // writes into the object the resource property already holds instead of assigning
                // a new one.
                if (IsCustomTypeThatWeShouldTryToMap(resourceType))
                {
                    var nestedMapping = GetMappingIfExists(resourceType, mapping.ModelProperty.PropertyType);
                    if (nestedMapping != null)
                    {
                        ModelToResource(mapping.ModelProperty.Get(model), mapping.ResourceProperty.Get(resource), detailed, nestedMapping);
                        continue;
                    }
                }

                // Model-to-resource copies never trim, uppercase, normalize or reuse existing
                // values.
                Assign(model, resource, mapping.Name, mapping.ModelProperty, mapping.ResourceProperty, false, false, false, false);
            }

            var modelDoc = model as IDocument;
            var resourceAudited = resource as IAuditedResource;
            // Runs after the property loop, so these audit fields end up holding the document
            // metadata values.
            if (modelDoc != null && resourceAudited != null)
            {
                var metadata = modelDoc.GetMetadata();
                resourceAudited.LastModifiedBy = metadata.LastModifiedBy;
                resourceAudited.LastModifiedOn = metadata.LastModifiedOn;
            }

            // Enrichers run last, after nested objects and audit fields are set; nested mappings
            // have already run their own enrichers inside the recursion.
            resourceMapping.AfterMapToResource(model, resource, scope);
        }

        void ResourceToExistingModel(object resource, object model, IResourceMapping resourceMapping)
        {
            foreach (var mapping in resourceMapping.Mappings)
            {
                // Id properties are never copied from a resource onto a model.
                if (mapping.IsId)
                    continue;

                if (!mapping.CanWriteModel) continue;

                // A property that is not writeable on update is only entered when it is
                // class-typed and has a nested mapping; the nested mapping's flags then decide
                // which inner properties change.
                if (!mapping.IsWriteable)
                {
                    var resourceType = mapping.ResourceProperty.PropertyType;
                    if (!IsCustomTypeThatWeShouldTryToMap(resourceType))
                        continue;

                    var nestedMapping = GetMappingIfExists(resourceType, mapping.ModelProperty.PropertyType);
                    if (nestedMapping != null)
                    {
                        ResourceToExistingModel(
                            mapping.ResourceProperty.Get(resource),
                            mapping.ModelProperty.Get(model),
                            nestedMapping);
                        continue;
                    }
                }

                // String clean-up flags and AllowReuseExisting are applied only in the
                // resource-to-model direction.
                Assign(
                    resource,
                    model,
                    mapping.Name,
                    mapping.ResourceProperty,
                    mapping.ModelProperty,
                    mapping.IsTrimmed,
                    mapping.IsToUpper,
                    mapping.IsNormalized,
                    mapping.AllowReuseExisting);
            }

            resourceMapping.AfterMapToModel(model, resource, scope);
        }

        void ResourceToNewModel(object resource, object model, IResourceMapping resourceMapping)
        {
            foreach (var mapping in resourceMapping.Mappings)
            {
                if (mapping.IsId)
                    continue;

                if (!mapping.CanWriteModel) continue;

                // On create, a property passes if it is either writeable on create or writeable.
                // Otherwise the same nested-mapping fallback as in ResourceToExistingModel
                // applies.
                if (!mapping.IsWriteableOnCreate && !mapping.IsWriteable)
                {
                    var resourceType = mapping.ResourceProperty.PropertyType;
                    if (!IsCustomTypeThatWeShouldTryToMap(resourceType))
                        continue;

                    var nestedMapping = GetMappingIfExists(resourceType, mapping.ModelProperty.PropertyType);

                    if (nestedMapping != null)
                    {
                        // Recurses into the objects that the freshly constructed model already
                        // holds in its properties.
                        ResourceToNewModel(mapping.ResourceProperty.Get(resource), mapping.ModelProperty.Get(model), nestedMapping);
                        continue;
                    }
                }

                Assign(resource, model, mapping.Name, mapping.ResourceProperty, mapping.ModelProperty, mapping.IsTrimmed, mapping.IsToUpper, mapping.IsNormalized, mapping.AllowReuseExisting);
            }

            resourceMapping.AfterMapToModel(model, resource, scope);
        }

        static bool IsCustomTypeThatWeShouldTryToMap(Type resourcePropertyPropertyType)
        {
            // A type qualifies when it is a class, its assembly's full name does not start with
            // mscorlib, and it is not SensitiveValue; value types always go through Assign.
            return resourcePropertyPropertyType.IsClass &&
                   !resourcePropertyPropertyType.Assembly.FullName.StartsWith("mscorlib") &&
                   resourcePropertyPropertyType != typeof(SensitiveValue);
        }

        static void Assign(object source, object target, string name, IPropertyAccessor reader, IPropertyAccessor writer, bool trim, bool toUpper, bool isNormalized, bool allowReuseExisting)
        {
            // Preset so the error message below still shows something when reader.Get itself
            // throws.
            object value = "(unknown)";
            try
            {
                value = reader.Get(source);

                // Example: with trim and toUpper, "  ab " becomes "AB"; with trim and
                // isNormalized, "   " becomes null. Without isNormalized, a null string comes out
                // as an empty string.
                if ((trim || toUpper || isNormalized) && reader.PropertyType == typeof(string))
                {
                    var s = (value ?? string.Empty).ToString();
                    if (trim) s = s.Trim();
                    if (toUpper) s = s.ToUpperInvariant();
                    if (isNormalized && string.IsNullOrWhiteSpace(s)) s = null;
                    value = s;
                }

                if (writer.PropertyType == reader.PropertyType)
                {
                    writer.Set(target, value, allowReuseExisting);
                }
                else if (reader.PropertyType == typeof(SensitiveValue))
                {
                    // A NewValue is written when present. With no NewValue, HasValue false clears
                    // the target, and HasValue true leaves the stored value unchanged. A null
                    // SensitiveValue also clears the target.
                    var sv = value as SensitiveValue;
                    if (!(sv is null))
                    {
                        if (sv.NewValue != null)
                        {
                            writer.Set(target, sv.NewValue, allowReuseExisting);
                        }
                        else if (!sv.HasValue)
                        {
                            writer.Set(target, null, allowReuseExisting);
                        }
                    }
                    else
                    {
                        writer.Set(target, null, allowReuseExisting);
                    }
                }
                else if (writer.PropertyType == typeof(SensitiveValue))
                {
                    // The stored secret is never exposed; only whether a value exists is reported.
                    writer.Set(target, new SensitiveValue { HasValue = value is string }, allowReuseExisting);
                }
                else
                {
                    // Any other type mismatch goes through AmazingConverter to
                    // writer.PropertyType.
                    var converted = AmazingConverter.Convert(value, writer.PropertyType);
                    writer.Set(target, converted, allowReuseExisting);
                }
            }
            catch (Exception ex)
            {
                // Failures are rethrown with the target and source type names, the property name
                // and the attempted value, keeping the original as the inner exception.
                var targetPath = target.GetType().Name + "." + name;
                var sourcePath = source.GetType().Name + "." + name;

                throw new Exception($"An error occurred on the mapping {targetPath} = {sourcePath} [attempted value was {value}]: {ex.Message}", ex);
            }
        }
    }
}
