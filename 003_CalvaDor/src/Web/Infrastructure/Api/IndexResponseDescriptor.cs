/*
 * Describes a paginated index endpoint for one model type and supplies the responder that serves
 * it. The responder starts a query over TModel and applies the descriptor's optional customizer,
 * then each registered query rule. It then orders by the descriptor's column and reads one page
 * together with the total count. The page is returned as a resource collection with self, template
 * and pagination links built from the descriptor's link template.
 */
using System;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Api.Rules;
using Nevermore;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class IndexResponseDescriptor<TModel, TResource> : ModelResponseDescriptor,
        IIndexResponseDescriptor,
        IPaginated,
        ICustomQuery<TModel>
        where TModel : class, Octopus.Data.Model.IId
        where TResource : IResource
    {
        public IndexResponseDescriptor(string orderBy, bool orderDesc)
            : this(orderBy, orderDesc, typeof(Responder))
        {
        }

        public IndexResponseDescriptor(string orderBy, bool orderDesc, Type responderType)
            : base(typeof(TModel), responderType)
        {
            OrderBy = orderBy;
            OrderDesc = orderDesc;
            ItemsPerPage = 30;
            ResourceTypes.Add(typeof(TResource));
            // Every index descriptor carries a FilterModelsByIdsRule, in addition to any rules
            // added later.
            Rules.Add(new FilterModelsByIdsRule());
        }

        public string OrderBy { get; set; }

        public bool OrderDesc { get; set; }

        public int ItemsPerPage { get; set; }

        public Func<RouteProvider, string> GetLinkTemplate { get; set; }

        public Func<IQueryBuilder<TModel>, IQueryBuilder<TModel>> QueryCustomizer { get; set; }

        public class Responder : Responder<IndexResponseDescriptor<TModel, TResource>>
        {
            readonly IOctopusRelationalTransaction transaction;
            readonly RouteProvider routeProvider;
            static readonly OctopusJsonRegistration<ResourceCollection<TResource>> resultRegistration =
                RegisterReturnedResponse<ResourceCollection<TResource>>(Nancy.HttpStatusCode.OK);

            public Responder(IOctopusRelationalTransaction transaction, RouteProvider routeProvider)
            {
                this.transaction = transaction;
                this.routeProvider = routeProvider;
            }

            protected override Permission ActionLevelPermission => Permission.None;

            protected override IResponseProvider ExecuteRegistered()
            {
                // With no paging values in the request, skip is 0 and take is ItemsPerPage, so the
                // first 30 items are returned unless ItemsPerPage was changed.
                var skip = this.QueryString("skip", 0);
                var take = this.QueryString("take", Options.ItemsPerPage);

                // GetLinkTemplate must be set before a request arrives, since it is called without
                // a null check, whereas QueryCustomizer is optional.
                var linkTemplate = Options.GetLinkTemplate(routeProvider);
                var query = transaction.Query<TModel>();
                query = Options.QueryCustomizer == null
                    ? query
                    : Options.QueryCustomizer(query);

                // Each query rule may replace the query in turn; if running the rules yields a
                // response, it is returned in place of the page.
                var result = this.ExecuteRegisteredRules<IQueryRule>((c, r) =>
                {
                    query = r.Customize(query, c);
                });
                if (result != null)
                {
                    return result;
                }

                // Ordering is applied after the customizer and the rules, using the single OrderBy
                // column in either direction.
                query = Options.OrderDesc
                    ? query.OrderByDescending(Options.OrderBy)
                    : query.OrderBy(Options.OrderBy);

                int total;
                // Only the requested window is read, e.g. skip 30 and take 30 returns items 31 to
                // 60, while total receives the full matching count for the pagination links.
                var items = query.ToList(skip, take, out total);

                // The self link resolves with ids cleared, the Template link is left unresolved,
                // and pagination links are built per skip and take pair; each resource passes
                // through RemapResource.
                return resultRegistration.ReturnOctopusJson(this,
                    this.Collection<TResource>(items, take, total,
                        LinkCollection.Self(ResolveLink(linkTemplate, new { ids = (string)null }))
                            .Add("Template", ResolveLink(linkTemplate, (object)null))
                            .Pagination((s, t) => ResolveLink(linkTemplate, null, s, t), skip, take, total),
                        RemapResource));
            }

            /// <summary>
            /// Subclasses can alter each resource before it is returned; by default it comes back
            /// unchanged.
            /// </summary>
            protected virtual TResource RemapResource(TResource resource) => resource;
        }
    }
}
