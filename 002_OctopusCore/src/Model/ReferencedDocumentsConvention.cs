/*
 * Collects the document ids a model refers to by scanning its public, readable instance properties
 * by naming convention. Single ids come from string or tiny-type properties ending in Id, and
 * lists come from string sequences or reference collections ending in Ids. The three sources are
 * combined with Union and blank ids are dropped. The filter overload lets callers exclude
 * properties before any of them are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Model
{
    public static class ReferencedDocumentsConvention
    {
        public static NamedId[] GetAllReferencedIds(object sourceDocument)
        {
            return GetAllReferencedIds(sourceDocument, _ => true);
        }

        public static NamedId[] GetAllReferencedIds(object source, Func<PropertyInfo, bool> shouldConsiderProperty)
        {
            var properties = source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.CanRead).Where(shouldConsiderProperty).ToList();

            // For example, a ProjectId property holding projects-1 gives PropertyName ProjectId
            // and Id projects-1. A null value gives a null Id, which the whitespace filter then
            // removes.
            return
                properties.Where(p => (p.PropertyType == typeof(string) || typeof(CaseInsensitiveStringTinyType).IsAssignableFrom(p.PropertyType)) && p.Name.EndsWith("Id"))
                    .Select(p => new NamedId { PropertyName = p.Name, Id = p.GetValue(source, null)?.ToString() })
                    .Union(GetStringEnumerableValues(source, properties))
                    .Union(GetGenericsReferenceCollectionValues(source, properties))
                    .Where(v => !string.IsNullOrWhiteSpace(v.Id))
                    .ToArray();
        }

        static IEnumerable<NamedId> GetStringEnumerableValues(object source, List<PropertyInfo> candidates)
        {
            // A null collection is treated as empty.
            return candidates.Where(p => typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType) && p.Name.EndsWith("Ids"))
                .SelectMany(p => ((IEnumerable<string>)p.GetValue(source, null) ?? new string[] { }).Select(v => new NamedId { PropertyName = p.Name, Id = v }));
        }

        static IEnumerable<NamedId> GetGenericsReferenceCollectionValues(object source, List<PropertyInfo> candidates)
        {
            // Reference collections that are also string sequences are left to the method above,
            // so they are not read twice. The dynamic cast selects
            // ConvertGenericsReferenceCollection for the runtime id type.
            return candidates.Where(p => p.PropertyType.IsClosedTypeOf(typeof(ReferenceCollection<>)) && p.Name.EndsWith("Ids") && !typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType))
                .SelectMany(p => p.GetValue(source, null) is object value ? (IEnumerable<NamedId>)ConvertGenericsReferenceCollection(p.Name, (dynamic)value) : new NamedId[] { });
        }

        static IEnumerable<NamedId> ConvertGenericsReferenceCollection<TId>(string propertyName, ReferenceCollection<TId> collection) where TId : CaseInsensitiveStringTinyType
        {
            return (collection?.Select(x => x.ToString()).ToArray() ?? new string[] { }).Select(v => new NamedId { PropertyName = propertyName, Id = v }).ToArray();
        }
    }
}
