using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;

namespace CalvaDor.Caching.DataVersion
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    public class DataVersionCacheEnabledAttribute : Attribute, IFilterFactory, IAllowEndpointsToReturn304NotModified
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataVersionCacheEnabledAttribute"/> class.
        /// </summary>
        /// <param name="entityTypes">The entity types to be checked for cache invalidation.</param>
        public DataVersionCacheEnabledAttribute(params Type[] entityTypes)
        {
            // Checked when the attribute is constructed, so a wrong type fails as soon as
            // attributes are read.
            if (!entityTypes.All(t => t.IsAssignableTo(typeof(IHaveDataVersion))))
            {
                throw new ArgumentException("All 'entityTypes' must implement 'IHaveDataVersion'.");
            }

            EntityTypes = entityTypes;
        }

        public Type[] EntityTypes { get; }

        public bool IsReusable { get; }

        /// <summary>
        /// If there is a query string on the call then we should not return a cached response
        /// </summary>
        public bool IsQueryStringIgnoredForCaching { get; set; }

        /// <summary>
        /// The composite is lazy, so the per-type providers and the event provider are only
        /// resolved and queried when the filter runs.
        /// </summary>
        public IFilterMetadata CreateInstance(IServiceProvider serviceProvider)
        {
            // Get the provider for our entities and provide a type
            var providers = EntityTypes.Select(t => typeof(IDataVersionTagProvider<>).MakeGenericType(t))
                .Select(providerType => (IDataVersionTagProvider)serviceProvider.GetRequiredService(providerType));

            // Get the event provider also
            providers = providers.Concat(new[] { serviceProvider.GetRequiredService<EventDataVersionTagProvider>() });

            // Marry them together with the composite
            var dataVersionCheck = new Lazy<IDataVersionTagProvider>(() => new CompositeDataVersionTagProvider(providers.ToArray()));
            var spacesCache = serviceProvider.GetRequiredService<ISpacesCache>();
            return new DataVersionCachedResourceFilter(spacesCache, dataVersionCheck, IsQueryStringIgnoredForCaching);
        }
    }
}
