/*
 * Registers the HTTP routes for tag sets within a space, mapping each verb and path to a
 * base-class helper that works with TagSet models exposed as TagSetResource. Each handler ignores
 * Nancy's parameters argument and returns a fluent descriptor. The WithRule calls on that
 * descriptor attach the extra checks and side effects for that one operation.
 */
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class TagSetsNancyModule : OctopusNancyModule
    {
        /// <summary>
        /// Nancy registers routes from the module constructor, so every route for tag sets has to
        /// be assigned here.
        /// </summary>
        public TagSetsNancyModule() : base(RouteScoping.Space)
        {
            // The string argument names the field the listing is ordered by, matching the
            // SortOrder text in the description. The page size is fixed at 30 rather than using
            // WithDefaultItemsPerPage.
            Get["/tagsets"] = _ => Index<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>("SortOrder")
                .WithDescription("Lists all of the tag sets in the supplied Octopus Deploy Space. The results will be sorted alphabetically by the `SortOrder` field on each tag set.")
                .WithItemsPerPage(30)
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>, TagSetRoutes>(r => r.Index);

            // Nancy scores literal segments above captures, so "/tagsets/all" is matched here
            // instead of being read as an id by the "/tagsets/{id}" route.
            Get["/tagsets/all"] = _ => ListAll<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>("SortOrder")
                .WithDescription("Lists the details of all of the tag sets in the supplied Octopus Deploy Space. The results will be sorted by the `SortOrder` field on each tag set.")
                .WithTableDataVersionCacheRule<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>();

            Get["/tagsets/{id}"] = _ => Load<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>()
                .WithDescription("Gets a tag set by ID.");
            
            Post["/tagsets"] = _ => Create<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>()
                .WithDescription("Creates a new tag set.")
                .WithRule(new TagSetTagsWillBePersisted())
                .WithRule(new TagSetSortOrderWillBeAssignedRule());
            
            Put["/tagsets/{id}"] = _ => Modify<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>()
                .WithDescription("Modifies an existing tag set.")
                .WithRule(new TagSetTagsWillBePersisted())
                .WithRule(new TagsInUseCannotBeDeleted());

            // The same literal-over-capture matching keeps "sortorder" from reaching the PUT
            // "/tagsets/{id}" route.
            Put["/tagsets/sortorder"] = _ => CustomAction<SortTagSetsResponder>()
                .WithDescription("Takes an array of tag set IDs as the request body, uses the order of items in the array to sort the tag sets on the server. The ID of every tag set must be specified.");

            // Deletion attaches the same TagsInUseCannotBeDeleted rule as the PUT route, so both
            // requests that can remove tags carry it.
            Delete["/tagsets/{id}"] = _ => DeleteOnBackground<Core.Model.TagSets.TagSet, Core.Resources.TagSetResource>()
                .WithDescription("Deletes an existing tag set.")
                .WithRule(new TagsInUseCannotBeDeleted());
        }
    }
}
