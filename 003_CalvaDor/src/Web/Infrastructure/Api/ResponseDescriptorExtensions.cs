/*
 * Fluent helpers for configuring API response descriptors. Each one sets a property or adds or
 * removes a rule, then returns the same descriptor instance, so calls can be chained in one
 * expression. Rules live in the descriptor's Rules collection, and the IHaveRules constraint on
 * each helper fixes which kind of rule it accepts. Stateless rules are shared static instances,
 * while each cache rule is created per call.
 */
using System;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Data.Resources;
using CalvaDor.Caching.DataVersion;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class ResponseDescriptorExtensions
    {
        /// <summary>
        /// This is the page size applied by WithDefaultItemsPerPage.
        /// </summary>
        public const int DefaultItemsPerPage = 30;
        /// <summary>
        /// These three rule objects are created once, and the same instances are added to every
        /// descriptor that asks for them.
        /// </summary>
        private static readonly IncludesDynamicContentRule IncludesDynamicContentRule = new IncludesDynamicContentRule();
        private static readonly FilterModelsByIdsRule FilterModelsByIdsRule = new FilterModelsByIdsRule();
        private static readonly FilterByNameRule FilterByNameRule = new FilterByNameRule();

        /// <summary>
        /// Mutates the passed descriptor and returns it, so no copy is made.
        /// </summary>
        public static TDescriptor WithDescription<TDescriptor>(this TDescriptor descriptor, string description) where TDescriptor : IHaveDescription
        {
            descriptor.Description = description;
            return descriptor;
        }

        public static TDescriptor WithDefaultItemsPerPage<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IPaginated
        {
            return WithItemsPerPage(descriptor, DefaultItemsPerPage);
        }

        /// <summary>
        /// The page size is stored as given, with no range check.
        /// </summary>
        public static TDescriptor WithItemsPerPage<TDescriptor>(this TDescriptor descriptor, int pageSize) where TDescriptor : IPaginated
        {
            descriptor.ItemsPerPage = pageSize;
            return descriptor;
        }

        /// <summary>
        /// Stores a deferred lambda rather than a string. The route is produced later, when a
        /// RouteProvider is supplied, by resolving TRoutes from its scope and applying routeGetter.
        /// </summary>
        public static TDescriptor WithLinkTemplate<TDescriptor, TRoutes>(this TDescriptor descriptor, Func<TRoutes, string> routeGetter) where TDescriptor : IPaginated
        {
            descriptor.GetLinkTemplate = rp => rp.GetRoute(routeGetter);
            return descriptor;
        }

        /// <summary>
        /// The WithRule overloads differ only in the rule interface, and the descriptor's
        /// IHaveRules&lt;T&gt; constraint selects the matching overload at compile time.
        /// </summary>
        public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, ICustomAuditRule rule) where TDescriptor : IHaveRules<ICustomAuditRule>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IAuthorizationRule rule) where TDescriptor : IHaveRules<IAuthorizationRule>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IAfterRule rule) where TDescriptor : IHaveRules<IAfterRule>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        public static TDescriptor WithRule<TDescriptor, TResource, TModel>(this TDescriptor descriptor, IFilterListRule<TResource, TModel> rule) where TDescriptor : IHaveRules<IFilterListRule<TResource, TModel>>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        /// <summary>
        /// Removes the authentication, antiforgery-token and read-only guest access rules from the
        /// authorization rules by type, leaving any other authorization rules in place. Only rules
        /// already present are removed, so rules added after this call stay.
        /// </summary>
        public static TDescriptor AllowAnonymousAccess<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IHaveRules<IAuthorizationRule>
        {
            descriptor.Rules.RemoveWhere(r => r is AuthenticatedRule);
            descriptor.Rules.RemoveWhere(r => r is AntiforgeryTokenValidatedRule);
            descriptor.Rules.RemoveWhere(r => r is ReadOnlyGuestAccessRule);
            return descriptor;
        }

        /// <summary>
        /// Drops only the antiforgery-token rule, leaving the authentication checks in place.
        /// </summary>
        public static TDescriptor IgnoreAntiforgeryValidation<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IHaveRules<IAuthorizationRule>
        {
            descriptor.Rules.RemoveWhere(r => r is AntiforgeryTokenValidatedRule);
            return descriptor;
        }

        /// <summary>
        /// Removes the reflection-based referenced-documents check from this descriptor's
        /// persistence rules.
        /// </summary>
        public static TDescriptor SkipReferencesCheck<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IHaveRules<IPersistenceRule>
        {
            descriptor.Rules.RemoveWhere(r => r is ReferencedDocumentsMustExistViaReflectionRule);
            return descriptor;
        }

        public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IPersistenceRule rule) where TDescriptor : IHaveRules<IPersistenceRule>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, ILoadRule rule) where TDescriptor : IHaveRules<ILoadRule>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        /// <summary>
        /// Adds the shared IncludesDynamicContentRule instance to the load rules.
        /// </summary>
        public static TDescriptor IncludesDynamicContent<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IHaveRules<ILoadRule>
        {
            descriptor.Rules.Add(IncludesDynamicContentRule);
            return descriptor;
        }

        public static TDescriptor WithIdFilterRule<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IHaveRules<IQueryRule>
        {
            descriptor.Rules.Add(FilterModelsByIdsRule);
            return descriptor;
        }

        public static TDescriptor WithNameFilterRule<TDescriptor>(this TDescriptor descriptor) where TDescriptor : IHaveRules<IQueryRule>
        {
            descriptor.Rules.Add(FilterByNameRule);
            return descriptor;
        }

        /// <summary>
        /// Creates a fresh DataVersionCacheRule that uses event data versions, and passes
        /// ignoreCachingForQuerystring straight through with a default of false.
        /// </summary>
        public static TDescriptor WithEventDataVersionCacheRule<TDescriptor>(this TDescriptor descriptor, bool ignoreCachingForQuerystring = false) where TDescriptor : IHaveRules
        {
            descriptor.Rules.Add(new DataVersionCacheRule(new EventDataVersionTagProvider(), ignoreCachingForQuerystring));
            return descriptor;
        }

        /// <summary>
        /// Uses the table's data version for TModel, so only list-all descriptors whose model has a
        /// data version can take this rule.
        /// </summary>
        public static ListAllResponseDescriptor<TModel, TResource> WithTableDataVersionCacheRule<TModel, TResource>(this ListAllResponseDescriptor<TModel, TResource> descriptor)
            where TModel : class, IHaveDataVersion, IDocument
        {
            descriptor.Rules.Add(new DataVersionCacheRule(new TableDataVersionTagProvider<TModel>()));
            return descriptor;
        }

        /// <summary>
        /// Lets the caller supply the tag provider, and is constrained on ResponseDescriptor rather
        /// than on IHaveRules.
        /// </summary>
        public static TResponder WithTableDataVersionCacheRule<TResponder>(this TResponder descriptor, IDataVersionTagProvider dataVersionTagProvider)
            where TResponder : ResponseDescriptor
        {
            descriptor.Rules.Add(new DataVersionCacheRule(dataVersionTagProvider));
            return descriptor;
        }

        public static TDescriptor WithRule<TDescriptor>(this TDescriptor descriptor, IQueryRule rule) where TDescriptor : IHaveRules<IQueryRule>
        {
            descriptor.Rules.Add(rule);
            return descriptor;
        }

        public static IndexResponseDescriptor<TModel, TResource> WithCustomQuery<TModel, TResource>(this IndexResponseDescriptor<TModel, TResource> descriptor, Func<IQueryBuilder<TModel>, IQueryBuilder<TModel>> customizer)
            where TModel : class, IId
            where TResource : IResource
        {
            // Replaces any earlier query customizer, so only the last one set is kept.
            descriptor.QueryCustomizer = customizer;
            return descriptor;
        }

        public static ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource> WithFilter<TParentModel, TChildModel, TParentResource, TResource>(this ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource> descriptor, Action<TParentModel, IQueryBuilder<TChildModel>> customizer)
            where TParentModel : class, IId
            where TChildModel : class, IId
            where TResource : IResource
        {
            // Sets the child query filter, which receives the parent model and the child query
            // builder; a later call overwrites it.
            descriptor.Filter = customizer;
            return descriptor;
        }
    }
}
