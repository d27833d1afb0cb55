/*
 * Provides CRUD routes for library variable sets within a space. The routes are a full list sorted
 * by name, a paged index with partial-name search, a load by ID, a create and a modify (each with
 * validation rules), and a delete that runs in the background. List routes apply a rule that
 * filters by content type. Create and modify both apply the template select-option rule, and each
 * adds one more rule of its own.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Rules;
using CalvaDor.Web.Authorization.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    public class LibraryVariableSetsNancyModule : OctopusNancyModule
    {
        public LibraryVariableSetsNancyModule()
            : base(RouteScoping.Space)
        {
            // Returns every matching set unpaged and sorted by Name; the ID filter rule lets a
            // caller narrow the result to given IDs.
            Get["/libraryvariablesets/all"] = () => this.ListAll<LibraryVariableSet, LibraryVariableSetResource>("Name")
                .WithDescription("Lists all the library variable sets in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithRule(new FilterLibraryVariableSetsByContentTypeRule())
                .WithIdFilterRule();

            // The paged counterpart of /all: it shares the content-type filter, adds partial-name
            // search and the default page size, and publishes its link template at
            // LibraryVariableSetRoutes.Index.
            Get["/libraryvariablesets"] = () => this.Index<LibraryVariableSet, LibraryVariableSetResource>("Name", false)
                .WithDescription("Lists all of the library variable sets in the supplied Octopus Deploy Space. The results will be sorted alphabetically by name.")
                .WithRule(new FilterLibraryVariableSetsByContentTypeRule())
                .WithDefaultItemsPerPage()
                .WithRule(new SearchByPartialNameRule())
                .WithLinkTemplate<IndexResponseDescriptor<LibraryVariableSet, LibraryVariableSetResource>, LibraryVariableSetRoutes>(r => r.Index);

            Get["/libraryvariablesets/{id}"] = () => this.Load<LibraryVariableSet, LibraryVariableSetResource>()
                .WithDescription("Gets a single library variable set by ID");

            // VariableSetWillBeCreatedRule applies only to creation, as a new library set needs
            // its variable set brought into being too.
            Post["/libraryvariablesets"] = () => this.Create<LibraryVariableSet, LibraryVariableSetResource>()
                .WithDescription("Creates a new library variable set.")
                .WithRule(new LibraryVariableSetTemplateSelectOptionsMustBeValidRule())
                .WithRule(new VariableSetWillBeCreatedRule());

            // Modify keeps the select-option check from create and adds a rule about tenants and
            // template sensitivity in place of the creation rule.
            Put["/libraryvariablesets/{id}"] = () => this.Modify<LibraryVariableSet, LibraryVariableSetResource>()
                .WithDescription("Modifies an existing library variable set.")
                .WithRule(new LibraryVariableSetTemplateSelectOptionsMustBeValidRule())
                .WithRule(new VariableSetVariableTemplateSensitivityWillBeRespectedByTenants());

            // The delete is handed to a background operation rather than finished within the
            // request.
            Delete["/libraryvariablesets/{id}"] = () => this.DeleteOnBackground<LibraryVariableSet, LibraryVariableSetResource>()
                .WithDescription("Deletes an existing library variable set.");
        }
    }
}
