/*
 * Returns a snapshot of the running process and platform as JSON, restricted to server
 * administrators. The snapshot holds the application version, OS and runtime versions, working
 * set, thread count and uptime, with a self link to the system info route.
 */
using System;
using System.Diagnostics;
using Nancy;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class SystemInfoResponder : CustomActionResponder<SystemInfoResponder>
    {
        private readonly ServerStatusRoutes serverStatusRoutes;

        public SystemInfoResponder(ServerStatusRoutes serverStatusRoutes)
        {
            this.serverStatusRoutes = serverStatusRoutes;
        }

        protected override Permission ActionLevelPermission => Permission.ServerAdministration;

        protected override Response Execute()
        {
            var thisProcess = Process.GetCurrentProcess();
            var resource = new SystemInfoResource
            {
                Id = "systeminfo-calvador",
                Version = OctopusApplication.Version.ToString(),
                OSVersion = Environment.OSVersion.VersionString,
                WorkingSetBytes = Environment.WorkingSet,
                ClrVersion = Environment.Version.ToString(), 
                ThreadCount = thisProcess.Threads.Count,
                Uptime = TimeSpan.FromSeconds((int)(DateTime.Now - thisProcess.StartTime).TotalSeconds),
                Links = LinkCollection.Self(serverStatusRoutes.SystemInfo)
            };
            
            return Response.AsOctopusJson(resource, HttpStatusCode.OK);
        }
    }
}
