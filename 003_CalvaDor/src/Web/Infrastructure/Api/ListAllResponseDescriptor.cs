/*
 * Describes an unpaginated endpoint that returns every TModel document as a TResource. The
 * responder orders the query, lets query rules customize it or end the request, streams the
 * documents and maps each to a redacted resource. Filter-list rules then prune the resource and
 * model pairs, and only the resources are returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using Nevermore;
using Tuple = System.Tuple;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ListAllResponseDescriptor<TModel, TResource> : ModelResponseDescriptor, IListAll
        where TModel : class, Octopus.Data.Model.IDocument
    {
        public ListAllResponseDescriptor(string orderBy)
            : this(orderBy, typeof(Responder))
        {
        }

        protected ListAllResponseDescriptor(string orderBy, Type responderType)
            : base(typeof(TModel), responderType)
        {
            OrderBy = orderBy;
            ResourceTypes.Add(typeof(TResource));
        }

        public string OrderBy { get; set; }

        public class Responder : Responder<ListAllResponseDescriptor<TModel, TResource>>
        {
            private readonly IOctopusRelationalTransaction transaction;

            public Responder(IOctopusRelationalTransaction transaction)
            {
                this.transaction = transaction;
            }

            protected override Permission ActionLevelPermission => Permission.None;

            protected override Nancy.Response Execute()
            {
                var items = new List<Tuple<TResource, TModel>>();

                var query = transaction.Query<TModel>().OrderBy(Options.OrderBy);
                // If running the query rules yields a response, it ends the request before any
                // documents are read.
                var result = this.ExecuteRules<IQueryRule>((c, r) => { query = r.Customize(query, c); });
                if (result != null)
                    return result;

                foreach (var document in query.Stream())
                {
                    // Documents whose redacted mapping is null are left out of the result.
                    var resource = ResourceMapper.ConvertTo<TResource>(document, ResourceMapperMode.Redacted);
                    if (resource == null)
                        continue;
                    items.Add(Tuple.Create(resource, document));
                }

                // Filter rules receive both the resource and the model and may remove entries from
                // the shared list in place; any response they produce is ignored.
                this.ExecuteRules<IFilterListRule<TResource, TModel>>((c, r) =>
                {
                    r.Filter(items, c);
                });

                return Response.AsOctopusJson(RemapResources(items.Select(i => i.Item1)));
            }

            /// <summary>
            /// Subclass hook over the final resource sequence; the default passes it through
            /// unchanged.
            /// </summary>
            protected virtual IEnumerable<TResource> RemapResources(IEnumerable<TResource> resources) { return resources; }
        }
    }
}
