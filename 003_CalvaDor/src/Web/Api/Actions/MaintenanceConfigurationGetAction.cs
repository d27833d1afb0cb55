/*
 * Returns the one stored maintenance configuration to system administrators as JSON. The record is
 * loaded by a fixed singleton id, mapped to its editable properties and returned with 200 OK.
 */
using Nancy;
using Nevermore;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class MaintenanceConfigurationGetAction : CustomActionResponder<MaintenanceConfigurationGetAction>
    {
        private static readonly OctopusJsonRegistration<MaintenanceConfigurationResource> resourceResponse = 
            Responder<CustomActionResponseDescriptor<MaintenanceConfigurationGetAction>>
                .RegisterReturnedResponse<MaintenanceConfigurationResource>(HttpStatusCode.OK);
        
        private readonly IRelationalTransaction transaction;
        
        public MaintenanceConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }
        
        /// <summary>
        /// AdministerSystem is required here, so callers without it are refused before
        /// ExecuteRegistered runs.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            // There is only one maintenance configuration record, always read under
            // MaintenanceConfiguration.SingletonId, and no request parameters are involved.
            var maintenanceConfiguration = transaction.LoadRequired<MaintenanceConfiguration>(MaintenanceConfiguration.SingletonId);
            return resourceResponse.ReturnOctopusJson(this, ResourceMapper.ConvertTo<MaintenanceConfigurationResource>(maintenanceConfiguration, ResourceMapperMode.EditableProperties));
        }
    }
}
