/*
 * Sends a user's permission export as a CSV download. The ID comes from a registered parameter
 * rather than the route, so a blank value is answered with 400 before the own-or-administrator
 * check. That check returns a plain forbidden error here.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserGetPermissionsExportAction : FileResponder<UserGetPermissionsExportAction>
    {
        static readonly ParameterProperty<string> idParameter = RegisterParameter<string>("id", "ID of the user", true);

        readonly IUserPermissionService userPermissionService;

        public UserGetPermissionsExportAction(IUserPermissionService userPermissionService)
        {
            this.userPermissionService = userPermissionService;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            var id = idParameter.GetValue(this);
            if (string.IsNullOrWhiteSpace(id))
                return ErrorResponse.BadRequest("No ID was provided.");

            if (!id.Equals(OctopusPrincipal.Id, StringComparison.OrdinalIgnoreCase) && !OctopusPrincipal.IsOctopusAdministrator())
                return ErrorResponse.Forbidden("As a non-administrator, you can only request your own permissions");

            var export = userPermissionService.GetUserPermissionsExport(id);
            // The file name carries the UTC time: Permissions_export_, then year_month_day, two
            // underscores, hour_minute_second, and _UTC.csv.
            var exportName = $"Permissions_export_{DateTime.UtcNow:yyyy_MM_dd__HH_mm_ss_UTC}.csv";

            // Rows are sorted by Permission, so the file order does not depend on the order the
            // service returns them in.
            return Response
                .AsCsv(export.OrderBy(r => r.Permission))
                .RequestFileToBeSavedAs(exportName);
        }
    }
}
