/*
 * Answers a query with each EventGroup enum value that passes AppliesTo for the appliesTo
 * query-string value. Each group carries its enum name as id, a friendly name and the enum names
 * of the categories from GetCategories. No sort is applied, so the order is the one Enum.GetValues
 * yields.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ListEventGroupsResponder : CustomQueryResponder<ListEventGroupsResponder>
    {
        private static readonly OctopusJsonRegistration<System.Collections.Generic.IEnumerable<EventGroupResource>> resultRegistration = RegisterReturnedResponse<System.Collections.Generic.IEnumerable<EventGroupResource>>();

        protected override Permission ActionLevelPermission => Permission.Unauthenticated;

        protected override IResponseProvider ExecuteRegistered()
        {
            var appliesTo = QueryString("appliesTo");
            var eventGroups = Enum.GetValues(typeof(EventGroup))
                 .OfType<EventGroup>()
                 .Where(e => e.AppliesTo(appliesTo))
                 .Select(x => new EventGroupResource
                     {
                         Id = x.ToString(),
                         Name = x.ToFriendlyString(),
                         EventCategories = x.GetCategories().Select(ec => ec.ToString()).ToList()
                     }).ToList();
            return resultRegistration.ReturnOctopusJson(this, eventGroups);
        }
    }
}
