/*
 * Answers a query with every EventCategory enum value that passes AppliesTo for the appliesTo
 * query-string value. Each value becomes a resource whose id is the enum name and whose name is
 * its friendly text, and the list is returned as JSON through a registration created once for the
 * class.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListEventCategoriesResponder : CustomQueryResponder<ListEventCategoriesResponder>
    {
        private static readonly OctopusJsonRegistration<System.Collections.Generic.IEnumerable<EventCategoryResource>> resultRegistration = RegisterReturnedResponse<System.Collections.Generic.IEnumerable<EventCategoryResource>>();

        protected override Permission ActionLevelPermission => Permission.Unauthenticated;

        protected override IResponseProvider ExecuteRegistered()
        {
            // The raw query-string value goes unchanged to AppliesTo for every category, so
            // AppliesTo alone decides what a missing value means.
            var appliesTo = QueryString("appliesTo");
            var filteredCategories = Enum.GetValues(typeof(EventCategory))
                 .OfType<EventCategory>()
                 .Where(category => category.AppliesTo(appliesTo))
                 .Select(x => new EventCategoryResource
                     {
                         Id = x.ToString(),
                         Name = x.ToFriendlyString()
                     })
                 .OrderBy(x => x.Name)
                 .ToList();
            return resultRegistration.ReturnOctopusJson(this, filteredCategories.ToList());
        }
    }
}
