/*
 * Wraps a pair of typed getter and setter delegates so that mapping code can read and write a
 * property through plain objects. On write, collection-typed properties are refilled in place
 * rather than replaced, and are created only when the current value is null. Other values are
 * converted to the property type first. A JToken goes through JSON deserialisation; anything else
 * goes through AmazingConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts;
using Nevermore.Mapping;
using Octopus.Core.Infrastructure;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Mapping
{
    public class PropertyAccessor<TSource, TProperty> : IPropertyAccessor
    {
        /// <summary>
        /// Either delegate may be null when the builder's CreateAccessor finds no getter or no
        /// public setter for the property.
        /// </summary>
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
            // The cast to TSource throws InvalidCastException if the object passed in is not a
            // TSource.
            return getter((TSource)source);
        }

        /// <summary>
        /// The branches are tested in order, so a type that is both an IList and one of the
        /// reference collection types always takes the IList branch. Only the collection branches
        /// keep the instance they already hold. For them the setter runs only when the getter
        /// returns null, so a collection property with no public setter can still be filled in
        /// place.
        /// </summary>
        public void Set(object source, object value, bool allowReuseExisting = false)
        {
            if (typeof(IList).IsAssignableFrom(typeof(TProperty)))
            {
                var list = (IList)getter((TSource)source);
                if (list == null)
                {
                    // Activator needs a public parameterless constructor on TProperty, so a
                    // property typed as an interface such as IList<T> throws here when its value
                    // is null.
                    list = (IList)Activator.CreateInstance(typeof(TProperty));
                    setter((TSource)source, (TProperty)list);
                }

                var sourceList = (IEnumerable)value;
                // The list is cleared before copying, so a null value leaves an empty list rather
                // than the old items.
                list.Clear();
                if (sourceList != null)
                {
                    foreach (var item in sourceList) list.Add(item);
                }
            }
            else if (typeof(ReferenceCollection).IsAssignableFrom(typeof(TProperty)))
            {
                // The cast goes through object because the compiler cannot convert the open
                // TProperty straight to ReferenceCollection.
                var referenceCollection = (ReferenceCollection)(object)getter((TSource)source);
                if (referenceCollection == null)
                {
                    referenceCollection = new ReferenceCollection();
                    setter((TSource)source, (TProperty)(object)referenceCollection);
                }

                var sourceList = (IEnumerable<string>)value;
                referenceCollection.ReplaceAll(sourceList);
            }
            else if (typeof(NamedReferenceItemCollection).IsAssignableFrom(typeof(TProperty)))
            {
                var namedReferenceItemCollection = (NamedReferenceItemCollection)(object)getter((TSource)source);
                if (namedReferenceItemCollection == null)
                {
                    namedReferenceItemCollection = new NamedReferenceItemCollection();
                    setter((TSource)source, (TProperty)(object)namedReferenceItemCollection);
                }

                var sourceList = (IEnumerable<NamedReferenceItem>)value;
                namedReferenceItemCollection.Clear();
                namedReferenceItemCollection.AddRange(sourceList);
            }
            else if (allowReuseExisting && typeof(Dictionary<string, object>).IsAssignableFrom(typeof(TProperty)))
            {
                var existingProperties = (Dictionary<string, object>)(object)getter((TSource) source);
                if (existingProperties == null)
                {
                    existingProperties = new Dictionary<string, object>();
                    setter((TSource) source, (TProperty)(object)existingProperties);
                }
                
                // This branch is reached only when the builder marked the property with
                // AllowReuseExisting. The new entries are added to the dictionary already held
                // instead of replacing it.
                var newProperties = (Dictionary<string, object>) value;
                existingProperties.AddRange(newProperties);
            }
            else if (value is JToken)
            {
                // A raw JSON token is deserialised straight to TProperty rather than converted
                // value by value.
                setter((TSource) source, ((JToken) value).ToObject<TProperty>());
            }
            else
            {
                // This is the fallback for scalars and every other type. Its result is cast to
                // TProperty, so the converter must return that type or a null that TProperty can
                // hold.
                setter((TSource)source, (TProperty)AmazingConverter.Convert(value, typeof(TProperty)));
            }
        }
    }
}
