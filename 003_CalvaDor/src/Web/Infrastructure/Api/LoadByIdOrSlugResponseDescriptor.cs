/*
 * Serves a load-by-key endpoint for models that have a slug, where the route value may be either a
 * document ID or a slug. The responder reads the "idOrSlug" parameter and answers 400 when it is
 * blank. Otherwise it tries an ID load, then a query on the Slug column, and throws
 * ResourceNotFoundException when neither finds a document. It then asserts that the caller's
 * principal may view the document in its space before handing it back to the shared load flow.
 */
using Nancy;
using Nancy.Extensions;
using Octopus.Core.Model;
using Nevermore;
using Octopus.Core;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Data;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class LoadByIdOrSlugResponseDescriptor<TModel, TResource> : LoadResponseDescriptor<TModel, TResource>, ILoadByIdOrSlugResponseDescriptor
        where TModel : class, IHaveSlug
    {
        /// <summary>
        /// Reuses the plain load descriptor but names the ID-or-slug responder as the type that
        /// handles requests.
        /// </summary>
        public LoadByIdOrSlugResponseDescriptor() : base(typeof(LoadByIdOrSlugResponder))
        {}

        public class LoadByIdOrSlugResponder : BaseLoadResponder
        {
            static readonly ParameterProperty<string> idOrSlugParameter = RegisterParameter<string>("idOrSlug", "ID or slug of the resource");

            public LoadByIdOrSlugResponder(IOctopusRelationalTransaction transaction) : base(transaction)
            {
            }

            /// <summary>
            /// No action-level permission is demanded, because access is checked against the
            /// specific document inside LoadDocument.
            /// </summary>
            protected override Permission ActionLevelPermission => Permission.None;

            protected override (string searchString, Response errorResponse) GetSearchString()
            {
                var idOrSlug = idOrSlugParameter.GetValue(this);
                var errorResponse = string.IsNullOrWhiteSpace(idOrSlug)
                    ? ErrorResponse.BadRequest("No ID or slug was provided.")
                    : null;

                return (idOrSlug, errorResponse);
            }

            protected override TModel LoadDocument(IOctopusRelationalTransaction transaction, string searchText)
            {
                // The lookup runs through a transaction named for all permissions, so the
                // AssertCanView call below, built from the original transaction's principal, is
                // what restricts access.
                var allPermissionsTransaction = transaction.AsUserWithAllPermissions(null);
                // The ID load is tried first, and the slug query runs only when it yields null:
                // "Projects-1" matches by ID, while "my-project" falls through to a match on
                // [Slug].
                var result = allPermissionsTransaction.Load<TModel>(searchText) ?? 
                             allPermissionsTransaction.AsUserWithAllPermissions(null).Query<TModel>().Where("[Slug] = @slug").Parameter("slug", searchText).First();
                
                var actualResult = result ?? throw new ResourceNotFoundException(searchText);
                // once we have loaded our target, assert we can view it with an appropriate permission check
                var restrictor = new PermissionsQueryRestrictor(transaction.QueryContext.TypeRestrictionsResolver, transaction.QueryContext.Principal);
                var partitions = new ModelSpacePartitions(transaction.QueryContext.AllSpacePartitions);
                // The space partition is resolved from the loaded document itself, so the view
                // check applies in whatever space that document belongs to.
                restrictor.AssertCanView(actualResult, partitions.PartitionFor(actualResult).Value, transaction);
                
                return actualResult;
            }
        }
    }
}
