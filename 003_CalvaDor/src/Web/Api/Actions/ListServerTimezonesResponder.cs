/*
 * Returns every time zone the host system knows as JSON, sorted by display name, with IsLocal set
 * on the zone whose Id matches the server's local zone.
 */
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;
using System;
using System.Collections.Generic;

namespace CalvaDor.Web.Api.Actions
{
    public class ListServerTimezonesResponder : CustomQueryResponder<ListServerTimezonesResponder>
    {
        protected override Permission ActionLevelPermission => Permission.None;
        static readonly OctopusJsonRegistration<IEnumerable<ServerTimezoneResource>> resultRegistration = RegisterReturnedResponse<IEnumerable<ServerTimezoneResource>>(HttpStatusCode.OK);
        protected override IResponseProvider ExecuteRegistered()
        {
            var timezones = TimeZoneInfo.GetSystemTimeZones().Select(t => new ServerTimezoneResource
            {
                Id = t.Id,
                Name = t.DisplayName,
                IsLocal = TimeZoneInfo.Local.Id == t.Id
            })
            .OrderBy(x => x.Name)
            .ToList();

            return resultRegistration.ReturnOctopusJson(this, timezones);
        }
    }
}
