/*
 * Serves one page of the child records that belong to a parent record. The descriptor holds the
 * configuration: ordering, page size, link template, parent filter and an optional query
 * customizer. Its nested Responder reads that configuration through Options on each request. It
 * loads the parent by the route id, builds a child query, then applies the filter, the customizer,
 * any registered query rules and the ordering, and fetches one page. GetLinkTemplate and Filter
 * are called without null checks, so both must be assigned before a request arrives.
 */
using System;
using Nancy;
using Nevermore;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using Octopus.Data.Model;
using Octopus.Data.Resources;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ChildIndexResponseDescriptor<TParentModel, TChildModel, TParentResource, TResource> : ModelResponseDescriptor, IChildIndexResponseDescriptor, IPaginated, ICustomQuery<TChildModel>, IHaveRules<IQueryRule>, IHaveRules
        where TParentModel : class, IId
        where TChildModel : class, IId
        where TResource : IResource
    {
        public ChildIndexResponseDescriptor(string orderBy, bool orderDesc)
            : base(typeof(TChildModel), typeof(Responder))
        {
            OrderDesc = orderDesc;
            OrderBy = orderBy;
            // This is the default page size; a "take" query-string value overrides it for a single
            // request.
            ItemsPerPage = 30;
            ResourceTypes.Add(typeof(TResource));
            // We also need to include the TParentResource here, because for child collections, the self link will be the parent resource link, so the etag will be based on the parent resource. 
            ResourceTypes.Add(typeof(TParentResource));
        }

        public bool OrderDesc { get; set; }

        public string OrderBy { get; set; }

        public int ItemsPerPage { get; set; }

        public Func<RouteProvider, string> GetLinkTemplate { get; set; }

        public Action<TParentModel, IQueryBuilder<TChildModel>> Filter { get; set; }

        
        public Func<IQueryBuilder<TChildModel>, IQueryBuilder<TChildModel>> QueryCustomizer { get; set; }

        

        public class Responder : Responder<ChildIndexResponseDescriptor<TParentModel,TChildModel,TParentResource,TResource>>
        {
            /// <summary>
            /// The parameter is registered as not required, and its value goes straight to
            /// LoadRequired.
            /// </summary>
            private static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the resource", false);

            private static readonly OctopusJsonRegistration<ResourceCollection<TResource>> resultRegistration =
                RegisterReturnedResponse<ResourceCollection<TResource>>(HttpStatusCode.OK);

            private readonly IOctopusRelationalTransaction transaction;
            private readonly RouteProvider routeProvider;

            public Responder(IOctopusRelationalTransaction transaction, RouteProvider routeProvider)
            {
                this.transaction = transaction;
                this.routeProvider = routeProvider;
            }

            protected override Permission ActionLevelPermission => Permission.None;

            protected override IResponseProvider ExecuteRegistered()
            {
                var skip = QueryString("skip", 0);
                var take = QueryString("take", Options.ItemsPerPage);

                var linkTemplate = Options.GetLinkTemplate(routeProvider);

                var id = idParameter.GetValue(this);
                var parentModel = transaction.LoadRequired<TParentModel>(id);
                var query = transaction.Query<TChildModel>();

                // Filter returns nothing, so it can narrow the query only through the builder it
                // is given.
                Options.Filter(parentModel, query);

                var customizedResults = Options.QueryCustomizer != null
                    ? Options.QueryCustomizer(query)
                    : query;

                // The lambda reassigns customizedResults, so the query each rule returns is what
                // later steps use. A non-null result means the request was rejected, and that
                // response is returned before any data is read.
                var invalid = ExecuteRegisteredRules<CalvaDor.Web.Infrastructure.Api.IQueryRule>((context, rule) =>
                    {
                        customizedResults = rule.Customize<TChildModel>(customizedResults, context);
                        return;
                    });

                if (invalid != null) return invalid;

                // OrderBy is a column name held as text and is applied after every customization.
                customizedResults = Options.OrderDesc
                    ? customizedResults.OrderByDescending(Options.OrderBy)
                    : customizedResults.OrderBy(Options.OrderBy);

                // The out parameter total receives the full number of matching rows, not just this
                // page's count. For example, skip 30, take 30 and total 75 give the second of
                // three pages.
                var collection = customizedResults.ToList(skip, take, out var total);

                // The Self and Template links depend only on the parent id. The pagination
                // callback builds each page link from its own skip and take.
                return resultRegistration.ReturnOctopusJson(this, Collection<TResource>(collection, take, total,
                    pagination: LinkCollection.Self(ResolveLink(linkTemplate, new {id}))
                        .Add("Template", ResolveLinkPartial(linkTemplate, new {id}))
                        .Pagination((s, t) => ResolveLink(linkTemplate, id, s, t), skip, take, total)));
            }
        }
    }
}
