/*
 * Narrows a queryable of resources by their custom field values. One method keeps the resources
 * carrying any listed value, and the other drops them. A null or empty id array leaves the query
 * unchanged in both cases, so an empty include list means "no filter", not "no results".
 */
using System.Linq;
using Octopus.Core.Model.CustomFields;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields
{
    public static class CustomFieldsFilterExtensionMethods
    {
        public static IQueryable<TResource> FilterByCustomFields<TResource, TCustomField>(this IQueryable<TResource> entities, CustomFieldValueId[] customFieldValueIds)
        where TResource : ICanHaveCustomFields<TCustomField>
        where TCustomField : IResourceCustomFieldValue
        {
            if (customFieldValueIds.IsNullOrEmpty())
                return entities;

            // A resource matches if at least one of its values has a non-null id equal to one in
            // the array. Entries with null ids never match.
            return entities.Where(p => p.CustomFields.Any(customFieldValue => customFieldValue.CustomFieldValueId != null && customFieldValueIds.Any(cf => customFieldValue.CustomFieldValueId == cf)));
        }

        public static IQueryable<TResource> FilterByExcludedCustomFields<TResource, TCustomField>(this IQueryable<TResource> entities, CustomFieldValueId[] customFieldValueIds)
            where TResource : ICanHaveCustomFields<TCustomField>
            where TCustomField : IResourceCustomFieldValue
        {
            if (customFieldValueIds.IsNullOrEmpty())
                return entities;

            // This negates the same test, so resources with no custom fields, or with only null
            // ids, are always kept.
            return entities.Where(p => !p.CustomFields.Any(customFieldValue => customFieldValue.CustomFieldValueId != null && customFieldValueIds.Any(cf => customFieldValue.CustomFieldValueId == cf)));
        }
    }
}
