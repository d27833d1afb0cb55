/*
 * Reports cluster health to any caller, because no action-level permission is needed. It reads the
 * maintenance-mode flag from the database, the license compliance result and whether the whole
 * cluster is draining tasks. These three values go into a ServerStatusHealthResource that links to
 * itself and to the status index. The resource's IsOperatingNormally value picks the registration:
 * the OK one, or a second one registered with a different status code. A monitor can therefore
 * tell health from the status code alone.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class ServerStatusHealthResponder : CustomActionResponder<ServerStatusHealthResponder>
    {
        private readonly IOctopusRelationalStore store;
        private readonly ILicenseChecker licenseChecker;
        private readonly IOctopusClusterService clusterService;
        private readonly ServerStatusRoutes routes;
        /// <summary>
        /// Both registrations return the same resource shape, so clients get the full status body
        /// whichever code is sent.
        /// </summary>
        private static readonly OctopusJsonRegistration<ServerStatusHealthResource> OkRegistration = RegisterReturnedResponse<ServerStatusHealthResource>(HttpStatusCode.OK);
        private static readonly OctopusJsonRegistration<ServerStatusHealthResource> ServiceUnavailableRegistration = RegisterReturnedResponse<ServerStatusHealthResource>(HttpStatusCode.ImATeapot);

        public ServerStatusHealthResponder(IOctopusRelationalStore store, ILicenseChecker licenseChecker, IOctopusClusterService clusterService, ServerStatusRoutes routes)
        {
            this.store = store;
            this.licenseChecker = licenseChecker;
            this.clusterService = clusterService;
            this.routes = routes;
        }

        /// <summary>
        /// Permission.None lets health probes call this without administrative rights.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var status = new ServerStatusHealthResource
            {
                Links = LinkCollection.Self(routes.Health).Add("Index", routes.Index)
            };
            
            // The transaction covers only the MaintenanceConfiguration load. The license check and
            // the cluster query sit inside the using block but are not given the transaction.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, nameof(ServerStatusHealthResponder)))
            {
                // MaintenanceConfiguration is a singleton stored under a fixed id, so this is a
                // load by key rather than a query.
                var maintenanceConfiguration = transaction.Load<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId);
                status.IsEntireClusterReadOnly = maintenanceConfiguration.IsInMaintenanceMode;

                var licenseCheckResult = licenseChecker.CheckCurrentLicense();
                status.IsCompliantWithLicense = licenseCheckResult.IsCompliant;

                status.IsEntireClusterDrainingTasks = clusterService.IsEntireClusterDrainingTasks();
            }

            // The status is computed only after all three flags are set. Reading
            // IsOperatingNormally earlier would see default values.
            if (!status.IsOperatingNormally)
            {
                return ServiceUnavailableRegistration.ReturnOctopusJson(this, status);
            }
            
            return OkRegistration.ReturnOctopusJson(this, status);
        }
    }
}
