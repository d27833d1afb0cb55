/*
 * Builds the mapping between one resource type and one model type through a fluent API. Calls add
 * to lists of excluded property names, names allowed to reuse existing values, enricher factories
 * and included subtypes, and each call returns the builder. Build then pairs the resource's public
 * properties with model properties by name and snapshots the lists into a ResourceMapping.
 * Enrichers are stored as factories that take an ILifetimeScope, so each enricher is resolved from
 * whatever scope the mapping later runs in, not when the builder is set up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Autofac;
using Newtonsoft.Json.Linq;
using Nevermore;
using ReferenceCollection = CalvaDor.MessageContracts.ReferenceCollection;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Resources;
using Octopus.Data.Resources;
using Octopus.Data.Resources.Attributes;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Web.Routes;
using CalvaDor.Web.Infrastructure.Spaces;
using Octopus.Core.Model;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Mapping
{
    public class ResourceMappingBuilder<TResource, TModel> : IResourceMappingBuilder
        where TResource : class
        where TModel : class
    {
        private readonly List<string> doNotMapPropertyNames;
        private readonly List<string> allowReuseExistingNames;
        private readonly List<Func<ILifetimeScope, IResourceEnricher<TResource, TModel>>> resourceEnricherFactories;
        private readonly List<Func<ILifetimeScope, IModelEnricher<TResource, TModel>>> modelEnricherFactories;

        /// <summary>
        /// Only this public constructor registers SpaceIdModelEnricher. Builders made by
        /// InheritFrom use the private constructor and get it from the copied factory list, so it
        /// is not added twice.
        /// </summary>
        public ResourceMappingBuilder() : this(new List<string>(), new List<string>(), new List<Func<ILifetimeScope, IResourceEnricher<TResource, TModel>>>(), new List<Func<ILifetimeScope, IModelEnricher<TResource, TModel>>>())
        {
            this.EnrichModel<SpaceIdModelEnricher<TResource, TModel>>();
        }

        /// <summary>
        /// The field initializer runs for both constructors. InheritFrom does not copy this set, so
        /// a derived builder starts with no included subtypes.
        /// </summary>
        readonly ISet<ResourceModelTypePair> includedSubTypes = new HashSet<ResourceModelTypePair>();

        private ResourceMappingBuilder(
            List<string> doNotMapPropertyNames,
            List<string> allowReuseExistingNames,
            List<Func<ILifetimeScope, IResourceEnricher<TResource, TModel>>> resourceEnricherFactories,
            List<Func<ILifetimeScope, IModelEnricher<TResource, TModel>>> modelEnricherFactories)
        {
            this.doNotMapPropertyNames = doNotMapPropertyNames;
            this.allowReuseExistingNames = allowReuseExistingNames;
            this.resourceEnricherFactories = resourceEnricherFactories;
            this.modelEnricherFactories = modelEnricherFactories;
        }

        public bool SubTypeHasBeenIncluded(Type derivedResourceType, Type derivedModelType)
        {
            // This depends on how ResourceModelTypePair defines equality, since a fresh pair is
            // looked up in the set.
            return includedSubTypes.Contains(new ResourceModelTypePair(derivedResourceType, derivedModelType));
        }

        public ResourceMappingBuilder<TDerivedResource, TDerivedModel> InheritFrom<TDerivedResource, TDerivedModel>()
            where TDerivedResource : class
            where TDerivedModel : class
        {
            // Each base factory is wrapped in a cast to the derived enricher interface. The cast
            // runs only when the factory is invoked with a scope, so an enricher that does not
            // implement the derived interface throws InvalidCastException at mapping time, not
            // here.
            var derivedResourceEnrichers = resourceEnricherFactories.Select(f => new Func<ILifetimeScope, IResourceEnricher<TDerivedResource, TDerivedModel>>(scope => (IResourceEnricher<TDerivedResource, TDerivedModel>)f(scope))).ToList();
            var derivedModelEnrichers = modelEnricherFactories.Select(f => new Func<ILifetimeScope, IModelEnricher<TDerivedResource, TDerivedModel>>(scope => (IModelEnricher<TDerivedResource, TDerivedModel>)f(scope))).ToList();

            // The name lists are copied with ToList, so later DoNotMap or AllowReuseExisting calls
            // on either builder do not affect the other.
            var mapper = new ResourceMappingBuilder<TDerivedResource, TDerivedModel>(doNotMapPropertyNames.ToList(), allowReuseExistingNames.ToList(), derivedResourceEnrichers, derivedModelEnrichers);
            return mapper;
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichResource(Action<TModel, TResource, IResourceMappingContext, IResourceMapper, AllRoutes> callback)
        {
            // The context, mapper and routes are resolved from the scope when the factory runs,
            // each time a mapping uses it.
            resourceEnricherFactories.Add(scope => new ActionResourceEnricher<TResource, TModel>(scope.Resolve<IResourceMappingContext>(), scope.Resolve<IResourceMapper>(), scope.Resolve<AllRoutes>(), callback));
            return this;
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichResource(Action<TModel, TResource, IResourceMappingContext> callback)
        {
            // Each shorter overload adapts its callback to the five-argument form and ignores the
            // arguments it does not take.
            return EnrichResource((m, r, c, rm, ro) => callback(m, r, c));
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichResource(Action<TModel, TResource, IResourceMappingContext, AllRoutes> callback)
        {
            return EnrichResource((m, r, c, rm, ro) => callback(m, r, c, ro));
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichResource(Action<TModel, TResource> callback)
        {
            return EnrichResource((m, r, c, rm, ro) => callback(m, r));
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichResource(Action<TModel, TResource, AllRoutes> callback)
        {
            return EnrichResource((m, r, c, rm, ro) => callback(m, r, ro));
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichResource<TResourceEnricher>()
            where TResourceEnricher : IResourceEnricher<TResource, TModel>
        {
            // TResourceEnricher must be registered in the container, or Resolve fails when the
            // mapping runs.
            resourceEnricherFactories.Add(scope => scope.Resolve<TResourceEnricher>());
            return this;
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichModel(Action<TModel, TResource, IResourceMappingContext, IResourceMapper> callback)
        {
            modelEnricherFactories.Add(scope => new ActionModelEnricher<TResource, TModel>(scope.Resolve<IResourceMappingContext>(), scope.Resolve<IResourceMapper>(), callback));
            return this;
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichModel(Action<TModel, TResource, IResourceMappingContext> callback)
        {
            return EnrichModel((m, r, c, rm) => callback(m, r, c));
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichModel(Action<TModel, TResource> callback)
        {
            return EnrichModel((m, r, c, rm) => callback(m, r));
        }

        public ResourceMappingBuilder<TResource, TModel> EnrichModel<TModelEnricher>()
            where TModelEnricher : IModelEnricher<TResource, TModel>
        {
            modelEnricherFactories.Add(scope => scope.Resolve<TModelEnricher>());
            return this;
        }

        /// <summary>
        /// The name comes from the model expression but is later compared with resource property
        /// names using case-sensitive List.Contains. The exclusion only applies when both names
        /// have the same casing.
        /// </summary>
        public ResourceMappingBuilder<TResource, TModel> DoNotMap<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            var property = GetPropertyInfo(propertyAccessor);
            doNotMapPropertyNames.Add(property.Name);
            return this;
        }

        public ResourceMappingBuilder<TResource, TModel> AllowReuseExisting<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            var property = GetPropertyInfo(propertyAccessor);
            allowReuseExistingNames.Add(property.Name);
            return this;
        }

        public ResourceMappingBuilder<TResource, TModel> IncludeSubType<TResourceSub, TModelSub>()
        {
            includedSubTypes.Add(new ResourceModelTypePair<TResourceSub, TModelSub>());
            return this;
        }

        private static PropertyInfo GetPropertyInfo<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertyLambda)
        {
            var type = typeof(TSource);

            // With x => x.Name the body is a MemberExpression and passes. A body that is a method
            // call or conversion fails this first check.
            if (!(propertyLambda.Body is MemberExpression member))
                throw new ArgumentException(string.Format("Expression '{0}' does not refer to a property.", propertyLambda));

            var propInfo = member.Member as PropertyInfo;
            if (propInfo == null)
                throw new ArgumentException(string.Format("Expression '{0}' refers to a field, not a property.", propertyLambda));

            // With x => x.Address.City the member is City, whose ReflectedType is the type of
            // Address rather than TSource, so the nested path is rejected.
            if (type != propInfo.ReflectedType && !type.IsSubclassOf(propInfo.ReflectedType))
                throw new ArgumentException(string.Format("Expresion '{0}' refers to a property that is not from type {1}.", propertyLambda, type));

            return propInfo;
        }

        public IResourceMapping Build()
        {
            // The lists and set are copied, so calls on the builder after Build do not change the
            // built mapping. The lazy property query is forced here, so a MappingIsSafe failure
            // surfaces from Build.
            return new ResourceMapping<TModel, TResource>(GetPropertyMappings().ToList(), includedSubTypes.ToHashSet<ResourceModelTypePair>(), resourceEnricherFactories.ToList(), modelEnricherFactories.ToList());
        }

        private IEnumerable<PropertyMapping> GetPropertyMappings()
        {
            var resourceType = typeof(TResource);
            var modelType = typeof(TModel);
            // Only public resource properties are mapped, but model properties may be non-public.
            var resourceProperties = resourceType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            // The lookup ignores case, so resource property "name" pairs with model property
            // "Name". ToDictionary throws if the model has two properties whose names differ only
            // by case.
            var modelProperties = modelType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).ToDictionary(k => k.Name, k => k, StringComparer.OrdinalIgnoreCase);

            // A resource property with no model property of the same name is dropped silently.
            return resourceProperties
                .Where(resourceProperty => !doNotMapPropertyNames.Contains(resourceProperty.Name))
                .Select(resourceProperty => new
                {
                    resourceProperty,
                    modelProperty = modelProperties.ContainsKey(resourceProperty.Name) ? modelProperties[resourceProperty.Name] : null
                })
                .Where(a => a.modelProperty != null && MappingIsSafe(a.modelProperty, a.resourceProperty))
                .Select(a => new PropertyMapping
                {
                    Name = a.resourceProperty.Name,
                    ModelProperty = CreateAccessor(a.modelProperty),
                    // ReSharper disable PossibleNullReferenceException
                    // We have just checked this earlier in .Where()
                    CanWriteModel = a.modelProperty.GetAccessors(false).Any(f => f.Name.StartsWith("set")) || a.modelProperty.PropertyType == typeof(ReferenceCollection) || typeof(IList).IsAssignableFrom(a.modelProperty.PropertyType) || a.modelProperty.PropertyType == typeof(NamedReferenceItemCollection) || allowReuseExistingNames.Contains(a.resourceProperty.Name),
                    ResourceProperty = CreateAccessor(a.resourceProperty),
                    CanWriteResource = a.resourceProperty.GetAccessors(false).Any(f => f.Name.StartsWith("set")) || a.resourceProperty.PropertyType == typeof(ReferenceCollection) || typeof(IList).IsAssignableFrom(a.resourceProperty.PropertyType) || a.resourceProperty.PropertyType == typeof(NamedReferenceItemCollection),
                    // ReSharper restore PossibleNullReferenceException
                    IsWriteable = HasAttribute<WriteableAttribute>(a.resourceProperty),
                    IsWriteableOnCreate = HasAttribute<WriteableOnCreateAttribute>(a.resourceProperty),
                    IsNotReadable = HasAttribute<NotReadableAttribute>(a.resourceProperty),
                    IsTrimmed = HasAttribute<TrimAttribute>(a.resourceProperty),
                    IsNormalized = HasAttribute<NormalizeAttribute>(a.resourceProperty) || HasAttribute<SquidAttribute>(a.resourceProperty),
                    IsToUpper = HasAttribute<SquidAttribute>(a.resourceProperty),
                    IsId = string.Equals(a.resourceProperty.Name, "Id", StringComparison.OrdinalIgnoreCase),
                    AllowReuseExisting = allowReuseExistingNames.Contains(a.resourceProperty.Name)
                });
        }

        /// <summary>
        /// This never returns false. Any mismatch throws instead, in either direction: an Encrypted
        /// model property whose resource property is not a SensitiveValue, or a SensitiveValue
        /// resource property whose model property is not Encrypted.
        /// </summary>
        private static bool MappingIsSafe(PropertyInfo modelProperty, PropertyInfo resourceProperty)
        {
            if (HasAttribute<EncryptedAttribute>(modelProperty) != typeof(SensitiveValue).IsAssignableFrom(resourceProperty.PropertyType))
            {
                throw new ArgumentException("If model property " + modelProperty.Name + " is Encrypted, resource property " + resourceProperty.Name + " must be typed as SensitiveValue.");
            }

            return true;
        }

        private static bool HasAttribute<TAttribute>(PropertyInfo property)
        {
            return property.GetCustomAttributes(typeof(TAttribute), true).Any();
        }

        private static IPropertyAccessor CreateAccessor(PropertyInfo property)
        {
            // DeclaringType is used rather than the mapped class, so an inherited property gets
            // PropertyAccessor<BaseType, T>. A derived instance still passes the cast in Get and
            // Set.
            var types = new[] { property.DeclaringType, property.PropertyType };
            var propertyAccessorType = typeof(PropertyAccessor<,>).MakeGenericType(types);
            var getterType = typeof(Func<,>).MakeGenericType(types);
            var setterType = typeof(Action<,>).MakeGenericType(types);
            // The getter may be non-public while the setter must be public. This matches the
            // CanWrite checks, which look only at public accessors.
            var getterMethod = property.GetGetMethod(true);
            var setterMethod = property.GetSetMethod();
            // A property with no getter, or no public setter, gets a null delegate, so a call through
            // the missing side fails when it is used.
            var getter = getterMethod == null ? null : Delegate.CreateDelegate(getterType, getterMethod);
            var setter = setterMethod == null ? null : Delegate.CreateDelegate(setterType, setterMethod);
            // Activator passes the two delegates to the PropertyAccessor constructor as its getter
            // and setter arguments.
            return (IPropertyAccessor)Activator.CreateInstance(propertyAccessorType, getter, setter);
        }
    }
}
