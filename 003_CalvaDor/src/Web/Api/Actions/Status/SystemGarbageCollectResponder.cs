/*
 * Forces a full garbage collection when a server administrator asks for it, then replies with a
 * JSON status of OK.
 */
using Nancy;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class SystemGarbageCollectResponder : CustomActionResponder<SystemGarbageCollectResponder>
    {
        protected override Permission ActionLevelPermission => Permission.ServerAdministration;

        protected override Response Execute()
        {
            // Collecting, waiting for finalizers and collecting again lets the second pass reclaim
            // objects that finalizers released.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
            
            var garbage = new
            {
                Status = "OK"
            };

            return Response.AsOctopusJson(garbage, HttpStatusCode.OK);
        }
    }
}
