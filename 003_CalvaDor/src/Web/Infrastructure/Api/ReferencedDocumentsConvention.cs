/*
 * Collects, by reflection, the ids an object points at: readable public instance string properties
 * whose names end in "Id", and string-collection properties whose names end in "Ids", each paired
 * with its property name. The resource variant scans only properties marked writeable or
 * writeable-on-create and not marked as a non-document reference. The plain variant scans every
 * readable public instance property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Data.Resources.Attributes;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class ReferencedDocumentsConvention
    {
        public static NamedId[] GetAllReferencedIdsForResource(object sourceResource)
        {
            return GetAllReferencedIds(sourceResource, p => p.GetCustomAttributes(false).Any(a => a is WriteableAttribute || a is WriteableOnCreateAttribute) && !p.GetCustomAttributes(false).Any(a => a is NotDocumentReferenceAttribute));
        }

        public static NamedId[] GetAllReferencedIds(object sourceDocument)
        {
            return GetAllReferencedIds(sourceDocument, p => true);
        }

        public static NamedId[] GetAllReferencedIds(object source, Func<PropertyInfo, bool> shouldConsiderProperty)
        {
            var allPropertiesWeShouldValidate = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead)
                .Where(shouldConsiderProperty)
                .ToList();

            // A null collection adds nothing. Blank or whitespace ids from either source are
            // dropped after the union, so an object with no references gives an empty array.
            return allPropertiesWeShouldValidate
                .Where(p => p.PropertyType == typeof(string) && p.Name.EndsWith("Id"))
                .Select(p => new NamedId { PropertyName = p.Name, Id = (string)p.GetValue(source, null) })
                .Union(allPropertiesWeShouldValidate
                    .Where(p => typeof(IEnumerable<string>).IsAssignableFrom(p.PropertyType) && p.Name.EndsWith("Ids"))
                    .SelectMany(p => (((IEnumerable<string>)p.GetValue(source, null)) ?? new string[0]).Select(v => new NamedId { PropertyName = p.Name, Id = v })))
                .Where(v => !string.IsNullOrWhiteSpace(v.Id))
                .ToArray();
        }
    }
}
