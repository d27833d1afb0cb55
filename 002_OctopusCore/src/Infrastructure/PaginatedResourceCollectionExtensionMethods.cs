/*
 * Wraps a sequence of resources in paged collection objects that carry page size and total count.
 * The obsolete ResourceCollection path also builds links. It flattens an optional parameter object
 * into a dictionary, sets Skip and Take, and resolves the link template into self, raw-template
 * and per-page pagination links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Util;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure
{
    public static class PaginatedResourceCollectionExtensionMethods
    {
        [Obsolete("We are moving away from hypermedia links. Use PaginatedCollection instead of ResourceCollection for new types. Old types should remain as-is for backwards compatibility.")]
        public static ResourceCollection<TResource> ToPaginatedCollection<TResource>(this IEnumerable<TResource> resources, string linkTemplate, int skip, int take, int totalItems, object objectToInspectForAdditionalParameters)
        {
            // A null object becomes an empty anonymous object, so there is always something to
            // flatten.
            var parameters = (objectToInspectForAdditionalParameters ?? new {})
                .ParametersToDictionary()
                .ToDictionary(
                    x => x.Key,
                    x => FormatAdditionalParameterValue(x.Value));

            parameters = SetSkipAndTake(parameters, skip, take);

            // The pagination callback builds each other page's URL from a fresh copy holding that
            // page's skip and take, so the shared parameters stay unchanged.
            var links = LinkCollection
                .Self(UrlTemplate.Resolve(linkTemplate, parameters))
                .Add("Template", UrlTemplate.Resolve(linkTemplate, parameters, true))
                .Pagination((s, t) => UrlTemplate.Resolve(linkTemplate,
                    SetSkipAndTake(parameters, s, t)), skip, take, totalItems);

            return new ResourceCollection<TResource>(resources, links)
            {
                ItemsPerPage = take,
                TotalResults = totalItems,
            };
        }

        [Obsolete("We are moving away from hypermedia links. Use PaginatedCollection instead of ResourceCollection for new types. Old types should remain as-is for backwards compatibility.")]
        public static ResourceCollection<TResource> ToPaginatedCollectionWithEmptyLinks<TResource>(this IEnumerable<TResource> resources, int take, int totalItems)
        {
            return new ResourceCollection<TResource>(resources, new LinkCollection())
            {
                ItemsPerPage = take,
                TotalResults = totalItems,
            };
        }

        /// <summary>
        /// Records only page size and total; no links are generated.
        /// </summary>
        public static PaginatedCollection<TResource> ToPaginatedCollection<TResource>(this IEnumerable<TResource> resources, int take, int totalItems)
        {
            return new PaginatedCollection<TResource>(resources)
            {
                ItemsPerPage = take,
                TotalResults = totalItems
            };
        }

        /// <summary>
        /// The copy compares keys case-insensitively, so an inspected "skip" or "take" property is
        /// overwritten rather than kept beside the new entry.
        /// </summary>
        static Dictionary<string, object> SetSkipAndTake(Dictionary<string, object> parameters, int skip, int take)
        {
            return new Dictionary<string, object>(parameters, StringComparer.OrdinalIgnoreCase)
            {
                ["Skip"] = skip,
                ["Take"] = take
            };
        }

        /// <summary>
        /// Booleans become lowercase; for example, true gives "true" rather than bool.ToString's
        /// "True". Other values pass through unchanged.
        /// </summary>
        static object FormatAdditionalParameterValue(object value)
        {
            return value is bool
                ? value.ToString().ToLowerInvariant()
                : value;
        }
    }
}
