/*
 * Copies values between resource objects and model objects, pairing their public properties by
 * name through reflection. Create builds one property mapping per resource property that has a
 * same-named model property, ignoring case. Fluent calls then adjust those mappings or add
 * callbacks. ModelToResource, ResourceToNewModel and ResourceToExistingModel walk the non-ignored
 * mappings and pass each one to Assign, which reads through one cached accessor and writes through
 * the other. The generic subclass runs its callbacks after that base copy. InheritFrom clones a
 * parent's mappings for derived types and appends properties that only the derived types add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Nevermore;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Nevermore.Mapping;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model;
using Octopus.Core.Resources;
using Octopus.Shared.Util;

namespace CalvaDor.Web
{
    /// <summary>
    /// Typed layer over the base mapping that adds enrichment callbacks and fluent configuration;
    /// every configuring method returns this instance so calls can be chained.
    /// </summary>
    public class ResourceMapping<TResource, TModel, TContext> : ResourceMapping
        where TResource : class, IResource
        where TModel : class
        where TContext : class
    {
        /// <summary>
        /// Callbacks run in registration order, only after the base property copy in
        /// ModelToResource has finished.
        /// </summary>
        readonly List<Action<TModel, TResource, TContext>> afterMapToResource = new List<Action<TModel, TResource, TContext>>();
        /// <summary>
        /// Shared by ResourceToNewModel and ResourceToExistingModel, so a model callback runs for
        /// both creates and updates.
        /// </summary>
        readonly List<Action<TModel, TResource, TContext>> afterMapToModel = new List<Action<TModel, TResource, TContext>>();

        public ResourceMapping() : base(typeof(TModel), typeof(TResource))
        {
        }

        /// <summary>
        /// The derived mapping gets a snapshot of the callbacks that exist at this moment, because
        /// both foreach loops enumerate the lists right away; callbacks added to this mapping later
        /// do not reach the derived one.
        /// </summary>
        public override ResourceMapping<TDerivedResource, TDerivedModel, TDerivedContext> InheritFrom<TDerivedResource, TDerivedModel, TDerivedContext>()
        {
            var mapping = base.InheritFrom<TDerivedResource, TDerivedModel, TDerivedContext>();

            foreach(var mapToResource in afterMapToResource.Select(mapToResource => new Action<TDerivedModel, TDerivedResource, TDerivedContext>((derivedModel, derivedResource, derivedContext) =>
                {
                    // The as casts hand null to the parent callback when a derived argument is not
                    // of the parent's type, so wrapped callbacks only see real values when the
                    // derived types inherit from TModel, TResource and TContext.
                    mapToResource((object)derivedModel as TModel, (object)derivedResource as TResource, (object)derivedContext as TContext);
                })))
            {
                mapping.afterMapToResource.Add(mapToResource);
            }

            foreach (var mapToModel in afterMapToModel.Select(mapToModel => new Action<TDerivedModel, TDerivedResource, TDerivedContext>((derivedModel, derivedResource, derivedContext) =>
                {
                    mapToModel((object)derivedModel as TModel, (object)derivedResource as TResource, (object)derivedContext as TContext);
                })))
            {
                mapping.afterMapToModel.Add(mapToModel);
            }

            return mapping;
        }

        /// <summary>
        /// The callback receives model, resource and context in that order, after the base copy has
        /// filled the resource.
        /// </summary>
        public ResourceMapping<TResource, TModel, TContext> EnrichResource(Action<TModel, TResource, TContext> callback)
        {
            afterMapToResource.Add(callback);
            return this;
        }

        public ResourceMapping<TResource, TModel, TContext> EnrichResource(Action<TModel, TResource> callback)
        {
            // Wraps the two-argument form in a three-argument one that drops the context and
            // passes the model first, then the resource.
            return EnrichResource((resource, model, context) => callback(resource, model));
        }

        public ResourceMapping<TResource, TModel, TContext> EnrichModel(Action<TModel, TResource> callback)
        {
            return EnrichModel((resource, model, context) => callback(resource, model));
        }

        public ResourceMapping<TResource, TModel, TContext> EnrichModel(Action<TModel, TResource, TContext> callback)
        {
            afterMapToModel.Add(callback);
            return this;
        }

        /// <summary>
        /// Resolves the property name from the lambda and marks that mapping ignored. IgnoreMapping
        /// throws if no mapping has exactly that name, for example when the model calls it "id" but
        /// the resource calls it "Id".
        /// </summary>
        public ResourceMapping<TResource, TModel, TContext> DoNotMap<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            var propertyInfo = GetPropertyInfo(propertyAccessor);
            IgnoreMapping(propertyInfo.Name);
            return this;
        }

        /// <summary>
        /// Forcing CanWriteModel to true keeps ValidateMappings from reporting this property and
        /// stops the resource-to-model methods from skipping it. If no mapping has this name,
        /// GetMapping returns null and setting the flag throws.
        /// </summary>
        public ResourceMapping<TResource, TModel, TContext> AllowReuseExisting<TProperty>(Expression<Func<TModel, TProperty>> propertyAccessor)
        {
            var mapping = GetMapping(GetPropertyInfo(propertyAccessor).Name);
            mapping.AllowReuseExisting = true;
            mapping.CanWriteModel = true;
            return this;
        }

        /// <summary>
        /// Only records the resource/model type pair, so SubTypeHasBeenIncluded can answer true for
        /// it later.
        /// </summary>
        public ResourceMapping<TResource, TModel, TContext> IncludeSubType<TResourceSub, TModelSub>(Action<ResourceMapping<TResourceSub, TModelSub, TContext>> config = null)
            where TResourceSub : class, TResource
            where TModelSub : class, TModel
        {
            IncludedSubTypes.Add(new ResourceModelTypePair<TResourceSub, TModelSub>());
            return this;
        }

        /// <summary>
        /// The base copy runs first, so enrichment callbacks see the resource with its mapped
        /// properties already set and can overwrite them.
        /// </summary>
        public override void ModelToResource(object model, object resource, object context, bool detailed)
        {
            base.ModelToResource(model, resource, context, detailed);
            foreach (var action in afterMapToResource)
                action((TModel)model, (TResource)resource, (TContext)context);
        }

        /// <summary>
        /// The callbacks run after the base copy, so they can change model values the base has just
        /// written.
        /// </summary>
        public override void ResourceToExistingModel(object resource, object model, object context)
        {
            base.ResourceToExistingModel(resource, model, context);
            foreach (var action in afterMapToModel)
                action((TModel)model, (TResource)resource, (TContext)context);
        }

        public override void ResourceToNewModel(object resource, object model, object context)
        {
            base.ResourceToNewModel(resource, model, context);
            foreach (var action in afterMapToModel)
                action((TModel)model, (TResource)resource, (TContext)context);
        }

        /// <summary>
        /// Accepts only a lambda whose body directly reads a property of TSource. For example, x
        /// =&gt; x.Name.Length fails the last check, because Length is reflected from String and
        /// not from TSource.
        /// </summary>
        static PropertyInfo GetPropertyInfo<TSource, TProperty>(Expression<Func<TSource, TProperty>> propertyLambda)
        {
            var type = typeof(TSource);
            var member = propertyLambda.Body as MemberExpression;
            if (member == null)
                throw new ArgumentException(string.Format("Expression '{0}' does not refer to a property.", propertyLambda));
            var propInfo = member.Member as PropertyInfo;
            if (propInfo == null)
                throw new ArgumentException(string.Format("Expression '{0}' refers to a field, not a property.", propertyLambda));
            // A property inherited from a base type still passes, because TSource is then a
            // subclass of the reflected type.
            if (type != propInfo.ReflectedType && !type.IsSubclassOf(propInfo.ReflectedType))
                throw new ArgumentException(
                    string.Format("Expresion '{0}' refers to a property that is not from type {1}.", propertyLambda, type));
            return propInfo;
        }
    }

    /// <summary>
    /// Holds the list of property mappings and the logic that walks them in either direction, using
    /// untyped objects so callers can work without the generic parameters.
    /// </summary>
    public abstract class ResourceMapping
    {
        /// <summary>
        /// SubTypeHasBeenIncluded builds a fresh pair for its lookup, so a match depends on how
        /// ResourceModelTypePair compares its instances.
        /// </summary>
        public ISet<ResourceModelTypePair> IncludedSubTypes { get; } = new HashSet<ResourceModelTypePair>();

        protected ResourceMapping(Type modelType, Type resourceType)
        {
            ModelType = modelType;
            ResourceType = resourceType;
        }

        public Type ModelType { get; }

        public Type ResourceType { get; }


        /// <summary>
        /// Holds one entry per resource property that found a model counterpart, with entries named
        /// after the resource property.
        /// </summary>
        readonly List<PropertyMapping> mappings = new List<PropertyMapping>();

        /// <summary>
        /// Evaluated lazily, so each enumeration reflects the IsIgnored flags as they are at that
        /// moment.
        /// </summary>
        protected IEnumerable<PropertyMapping> IncludedMappings => mappings.Where(x => !x.IsIgnored);

        /// <summary>
        /// The only path shown that fills mappings straight from reflection; a new ResourceMapping
        /// on its own starts empty.
        /// </summary>
        public static ResourceMapping<TResource, TModel, TContext> Create<TResource, TModel, TContext>()
            where TResource : class, IResource
            where TModel : class
            where TContext : class
        {
            var mapping = new ResourceMapping<TResource, TModel, TContext>();
            mapping.mappings.AddRange(CreatePropertyMappings<TResource, TModel>());
            return mapping;
        }

        /// <summary>
        /// Copies every parent mapping, including ignore flags and accessors bound to the parent's
        /// declaring types, then adds derived properties whose exact names are not already present.
        /// For example, a parent with Name and a derived pair adding Description yields Name
        /// (copied) followed by Description.
        /// </summary>
        public virtual ResourceMapping<TDerivedResource, TDerivedModel, TContext> InheritFrom<TDerivedResource, TDerivedModel, TContext>()
            where TDerivedResource : class, IResource
            where TDerivedModel : class
            where TContext : class
        {
            var mapping = new ResourceMapping<TDerivedResource, TDerivedModel, TContext>();
            // The copies are new objects, so ignoring a property on the derived mapping leaves the
            // parent's flag alone, although both share the same accessor instances.
            var inheritedProperties = mappings.Select(CopyMapping).ToList();
            var derivedProperties = CreatePropertyMappings<TDerivedResource, TDerivedModel>()
                    .Where(x =>
                        inheritedProperties.All(y =>
                            y.Name != x.Name));
            mapping.mappings.AddRange(inheritedProperties.Concat(derivedProperties));
            return mapping;
        }

        /// <summary>
        /// Copies every member of PropertyMapping; a new member must be added here, or derived
        /// mappings will lose its value.
        /// </summary>
        static PropertyMapping CopyMapping(PropertyMapping source)
        {
            return new PropertyMapping
            {
                IsTrimmed = source.IsTrimmed,
                IsToUpper = source.IsToUpper,
                IsNormalized = source.IsNormalized,
                AllowReuseExisting = source.AllowReuseExisting,
                IsIgnored = source.IsIgnored,
                ModelProperty = source.ModelProperty,
                ResourceProperty = source.ResourceProperty,
                IsDetailed = source.IsDetailed,
                IsNotReadable = source.IsNotReadable,
                IsWriteableOnCreate = source.IsWriteableOnCreate,
                IsWriteable = source.IsWriteable,
                IsId = source.IsId,
                CanWriteModel = source.CanWriteModel,
                CanWriteResource = source.CanWriteResource,
                Name = source.Name
            };
        }

        /// <summary>
        /// Resource properties are limited to public instance ones. The model's properties are put
        /// into a case-insensitive dictionary, so ToDictionary throws ArgumentException if two of
        /// them share a name that differs only in letter case.
        /// </summary>
        static IEnumerable<PropertyMapping> CreatePropertyMappings<TResource, TModel>()
        {
            var resourceType = typeof(TResource);
            var modelType = typeof(TModel);
            var resourceProperties = resourceType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var modelProperties = modelType.GetProperties()
                .ToDictionary(k => k.Name, k => k, StringComparer.OrdinalIgnoreCase);

            // Resource properties with no model match are dropped. A side counts as writable if it
            // has a public accessor whose name starts with "set", or if its type is one of the
            // collection types that PropertyAccessor.Set fills in place. SquidAttribute switches
            // on both normalization and upper-casing, and any property named Id, in any letter
            // case, is flagged as the identifier.
            return resourceProperties.Select(resourceProperty => Tuple.Create(resourceProperty, modelProperties.ContainsKey(resourceProperty.Name) ? modelProperties[resourceProperty.Name] : null))
                    .Where(a => a.Item2 != null)
                    .Select(a => new PropertyMapping
                    {
                        Name = a.Item1.Name,
                        ModelProperty = CreateAccessor(a.Item2),
                        CanWriteModel = a.Item2.GetAccessors(false).Any(f => f.Name.StartsWith("set")) || a.Item2.PropertyType == typeof(ReferenceCollection) || typeof(IList).IsAssignableFrom(a.Item2.PropertyType) || a.Item2.PropertyType == typeof(NamedReferenceItemCollection),
                        ResourceProperty = CreateAccessor(a.Item1),
                        CanWriteResource = a.Item1.GetAccessors(false).Any(f => f.Name.StartsWith("set")) || a.Item1.PropertyType == typeof(ReferenceCollection) || typeof(IList).IsAssignableFrom(a.Item1.PropertyType) || a.Item1.PropertyType == typeof(NamedReferenceItemCollection),
                        IsWriteable = HasAttribute<WriteableAttribute>(a.Item1),
                        IsWriteableOnCreate = HasAttribute<WriteableOnCreateAttribute>(a.Item1),
                        IsNotReadable = HasAttribute<NotReadableAttribute>(a.Item1),
                        IsTrimmed = HasAttribute<TrimAttribute>(a.Item1),
                        IsNormalized = HasAttribute<NormalizeAttribute>(a.Item1) || HasAttribute<SquidAttribute>(a.Item1),
                        IsToUpper = HasAttribute<SquidAttribute>(a.Item1),
                        IsId = string.Equals(a.Item1.Name, "Id", StringComparison.OrdinalIgnoreCase),
                        IsIgnored = false
                    }).ToList();
        }

        /// <summary>
        /// Matches names exactly, with case, and SingleOrDefault throws if two mappings share a
        /// name.
        /// </summary>
        protected PropertyMapping GetMapping(string propertyName)
        {
            return mappings.SingleOrDefault(v => v.Name == propertyName);
        }

        public void IgnoreMapping(string propertyName)
        {
            var mapping = GetMapping(propertyName);
            if(mapping == null)
                throw new InvalidOperationException("No mapping is defined for the property: " + propertyName);
            mapping.IsIgnored = true;
        }

        public bool SubTypeHasBeenIncluded(Type derivedResourceType, Type derivedModelType)
        {
            return IncludedSubTypes.Contains(new ResourceModelTypePair(derivedResourceType, derivedModelType));
        }

        public virtual void ApplyInheritedMapping(ResourceMapping inherited)
        {
        }

        /// <summary>
        /// Yields its messages lazily; an empty sequence means every non-ignored mapping that
        /// accepts writes can also be written to the model.
        /// </summary>
        public IEnumerable<string> ValidateMappings()
        {
            foreach (var mapping in IncludedMappings)
            {
                if (mapping.IsWriteableOnCreate || mapping.IsWriteable)
                {
                    if (!mapping.CanWriteModel)
                    {
                        yield return $"Invalid mapping: property {mapping.Name} on resource {ResourceType.Name} allows writes, but the same property on model {ModelType.Name} is has no public setter.";
                    }
                }
            }
        }

        /// <summary>
        /// This direction never trims, upper-cases or normalizes. Mappings flagged IsDetailed are
        /// copied only when detailed is true.
        /// </summary>
        public virtual void ModelToResource(object model, object resource, object context, bool detailed)
        {
            foreach (var mapping in IncludedMappings)
            {
                if (mapping.IsDetailed && !detailed)
                    continue;

                if (mapping.CanWriteResource && !mapping.IsNotReadable)
                    Assign(model, resource, mapping.Name, mapping.ModelProperty, mapping.ResourceProperty, false, false, false, false);
            }

            // Audit fields are copied only when the model is an IDocument and the resource is an
            // IAuditedResource; otherwise the method ends after the property copy.
            var modelDoc = model as IDocument;
            var resourceDoc = resource as IAuditedResource;
            if (modelDoc == null || resourceDoc == null)
                return;
            var metadata = modelDoc.GetMetadata();

            resourceDoc.LastModifiedBy = metadata.LastModifiedBy;
            resourceDoc.LastModifiedOn = metadata.LastModifiedOn;
        }

        /// <summary>
        /// Only IsWriteable properties are copied when updating. A property marked only with
        /// WriteableOnCreate is taken from the resource when a new model is built, but is ignored
        /// here. The Id is never copied from the resource.
        /// </summary>
        public virtual void ResourceToExistingModel(object resource, object model, object context)
        {
            foreach (var mapping in IncludedMappings)
            {
                if (mapping.IsId)
                    continue;

                if (!mapping.CanWriteModel)
                    continue;

                if (!mapping.IsWriteable)
                    continue;

                Assign(resource, model, mapping.Name, mapping.ResourceProperty, mapping.ModelProperty, mapping.IsTrimmed, mapping.IsToUpper, mapping.IsNormalized, mapping.AllowReuseExisting);
            }
        }

        /// <summary>
        /// Either writable flag is enough here, so creation accepts a wider set of properties than
        /// ResourceToExistingModel does.
        /// </summary>
        public virtual void ResourceToNewModel(object resource, object model, object context)
        {
            foreach (var mapping in IncludedMappings)
            {
                if (mapping.IsId)
                    continue;

                if (!mapping.CanWriteModel)
                    continue;

                if (!mapping.IsWriteableOnCreate && !mapping.IsWriteable)
                    continue;

                Assign(resource, model, mapping.Name, mapping.ResourceProperty, mapping.ModelProperty, mapping.IsTrimmed, mapping.IsToUpper, mapping.IsNormalized, mapping.AllowReuseExisting);
            }
        }

        /// <summary>
        /// The checks run in order and the first one that matches writes the value. They are:
        /// string clean-up, equal types, a SensitiveValue source, a SensitiveValue target, then
        /// general conversion.
        /// </summary>
        static void Assign(object source, object target, string name, IPropertyAccessor reader, IPropertyAccessor writer, bool trim, bool toUpper, bool isNormalized, bool allowReuseExisting)
        {
            // Starts as a placeholder so the error message still has a value to show if the read
            // itself throws.
            object value = "(unknown)";
            try
            {
                value = reader.Get(source);

                // Applies only when the source property is a string; a null value becomes empty
                // first. For example, "  abc " with trim and upper-case gives "ABC", while "   "
                // with trim and normalize gives null.
                if ((trim || toUpper || isNormalized) && reader.PropertyType == typeof(String))
                {
                    var str = ((value as string) ?? String.Empty).ToString();
                    if (trim)
                        str = str.Trim();
                    if (toUpper)
                        str = str.ToUpperInvariant();
                    if (isNormalized && String.IsNullOrWhiteSpace(str))
                        str = null;
                    value = str;
                }

                // Equal types skip conversion, and the accessor's own Set still handles
                // collections and dictionaries.
                if (writer.PropertyType == reader.PropertyType)
                {
                    writer.Set(target, value, allowReuseExisting);
                    return;
                }

                // If NewValue is set, it is written. If there is no value, null is written.
                // Otherwise the method returns without writing, which keeps the stored value. A
                // null source writes null.
                if (reader.PropertyType == typeof(SensitiveValue))
                {
                    var sensitive = value as SensitiveValue;
                    if (sensitive != null)
                    {
                        if (sensitive.NewValue != null)
                        {
                            writer.Set(target, sensitive.NewValue, allowReuseExisting);
                            return;
                        }

                        if (!sensitive.HasValue)
                        {
                            writer.Set(target, null, allowReuseExisting);
                            return;
                        }
                        // There is an existing value - don't change it
                    }
                    else
                        writer.Set(target, null, allowReuseExisting);
                    return;
                }

                // The stored secret is never exposed; only whether a value exists is reported.
                if (writer.PropertyType == typeof(SensitiveValue))
                {
                    // HasValue is true only when the stored value is a string; null or any other
                    // type reports no value.
                    writer.Set(target, new SensitiveValue { HasValue = value is string }, allowReuseExisting);
                    return;
                }

                // Reached when the types differ and neither side is a SensitiveValue.
                var converted = AmazingConverter.Convert(value, writer.PropertyType);
                writer.Set(target, converted, allowReuseExisting);
            }
            catch (Exception ex)
            {
                // Wraps any failure with the target and source type names, the property name and
                // the value it tried to write, keeping the original exception as the inner one.
                var targetName = target.GetType().Name + "." + name;
                var sourceName = source.GetType().Name + "." + name;
                throw new Exception(string.Format("An error occurred on the mapping {0} = {1} [attempted value was {2}]: {3}", targetName, sourceName, value, ex.Message), ex);
            }
        }

        /// <summary>
        /// Holds per-property flags taken from attributes and reflection, plus the two accessors
        /// used to read and write each side.
        /// </summary>
        protected class PropertyMapping
        {
            public bool IsTrimmed { get; set; }
            public bool IsToUpper { get; set; }
            public bool IsNormalized { get; set; }
            public bool AllowReuseExisting { get; set; }
            public bool IsIgnored { get; set; }
            public IPropertyAccessor ModelProperty;
            public IPropertyAccessor ResourceProperty;
            public bool IsDetailed;
            public bool IsNotReadable;
            public bool IsWriteableOnCreate;
            public bool IsWriteable;
            public bool IsId;
            public bool CanWriteModel;
            public bool CanWriteResource;
            public string Name;
        }

        /// <summary>
        /// Inherited attributes count too, because GetCustomAttributes is called with inherit set
        /// to true.
        /// </summary>
        static bool HasAttribute<TAttribute>(PropertyInfo property)
        {
            return property.GetCustomAttributes(typeof(TAttribute), true).Any();
        }

        /// <summary>
        /// Builds strongly typed getter and setter delegates once, with the declaring type as the
        /// instance parameter, so later reads and writes avoid reflection calls. Only public
        /// accessors are bound, and a missing one leaves a null delegate.
        /// </summary>
        static IPropertyAccessor CreateAccessor(PropertyInfo property)
        {
            var types = new[] { property.DeclaringType, property.PropertyType };
            var type = typeof(PropertyAccessor<,>).MakeGenericType(types);

            var funcType = typeof(Func<,>).MakeGenericType(types);
            var actionType = typeof(Action<,>).MakeGenericType(types);

            var getmethod = property.GetGetMethod();
            var setmethod = property.GetSetMethod();

            var getter = getmethod == null ? null : Delegate.CreateDelegate(funcType, getmethod);
            var setter = setmethod == null ? null : Delegate.CreateDelegate(actionType, setmethod);

            return (IPropertyAccessor)Activator.CreateInstance(type, getter, setter);
        }

        protected interface IPropertyAccessor
        {
            Type PropertyType { get; }
            object Get(object source);
            void Set(object source, object value, bool allowReuseExisting = false);
        }

        /// <summary>
        /// Wraps the typed delegates behind the untyped interface; Get and Set cast the instance to
        /// TSource.
        /// </summary>
        protected class PropertyAccessor<TSource, TProperty> : IPropertyAccessor
        {
            readonly Func<TSource, TProperty> getter;
            readonly Action<TSource, TProperty> setter;

            public PropertyAccessor(Func<TSource, TProperty> getter, Action<TSource, TProperty> setter)
            {
                this.getter = getter;
                this.setter = setter;
            }

            public Type PropertyType => typeof(TProperty);

            public object Get(object source)
            {
                return getter((TSource)source);
            }

            /// <summary>
            /// The collection branches keep the existing target instance and replace its contents.
            /// They call the setter only when the getter returns null, which lets properties
            /// without a public setter still be filled.
            /// </summary>
            public void Set(object source, object value, bool allowReuseExisting = false)
            {
                // A list is cleared and refilled item by item, so a null value leaves it empty.
                // For example, writing [a, b] into a list holding [x] leaves [a, b] in the same
                // list object.
                if(typeof(IList).IsAssignableFrom(typeof(TProperty)))
                {
                    var list = (IList)(object)getter((TSource) source);
                    if (list == null)
                    {
                        // Creating the list needs TProperty to be a concrete type with a
                        // parameterless constructor.
                        list = (IList)Activator.CreateInstance(typeof(TProperty));
                        setter((TSource)source, (TProperty)(object)list);
                    }
                    var values = (IEnumerable) value;
                    list.Clear();

                    if (values != null)
                    {
                        foreach (var item in values)
                        {
                            list.Add(item);
                        }
                    }

                    return;
                }

                if (typeof(ReferenceCollection).IsAssignableFrom(typeof(TProperty)))
                {
                    var collection = (ReferenceCollection)(object)getter((TSource)source);
                    if (collection == null)
                    {
                        collection = new ReferenceCollection();
                        setter((TSource)source, (TProperty)(object)collection);
                    }
                    // The incoming value must be castable to IEnumerable<string>, otherwise the
                    // cast throws and Assign wraps the error.
                    var values = (IEnumerable<string>)value;
                    collection.ReplaceAll(values);
                    return;
                }

                // The test here matches only when the property type is
                // NamedReferenceItemCollection itself.
                if (typeof(TProperty) == typeof(NamedReferenceItemCollection))
                {
                    var collection = (NamedReferenceItemCollection)(object)getter((TSource)source);
                    if (collection == null)
                    {
                        collection = new NamedReferenceItemCollection();
                        setter((TSource)source, (TProperty)(object)collection);
                    }
                    // The existing items are cleared before the new items are added, so the
                    // collection ends up with only the incoming items.
                    var values = (IEnumerable<NamedReferenceItem>)value;
                    collection.Clear();
                    collection.AddRange(values);
                    return;
                }

                // Only applies when the mapping allows reuse. The incoming entries are added to
                // the existing dictionary through AddRange. Without reuse, a dictionary falls
                // through to the plain setter and is replaced.
                if (allowReuseExisting && typeof (Dictionary<string, object>).IsAssignableFrom(typeof (TProperty)))
                {
                    var dictionary = (Dictionary<string, object>)(object)getter((TSource)source);
                    if (dictionary == null)
                    {
                        dictionary = new Dictionary<string, object>();
                        setter((TSource)source, (TProperty)(object)dictionary);
                    }
                    var values = (Dictionary<string, object>)value;
                    dictionary.AddRange(values);
                    return;
                }

                // JSON tokens are turned into the property type by Newtonsoft deserialization, not
                // by AmazingConverter.
                if (value is JToken)
                {
                    setter((TSource)source, ((JToken)value).ToObject<TProperty>());
                    return;
                }

                // The general fallback for every other value: the value is converted to TProperty
                // and then passed to the setter.
                setter((TSource)source, (TProperty)AmazingConverter.Convert(value, typeof(TProperty)));
            }
        }
    }
}
