/*
 * Returns the server's upgrade configuration: it reads it from the store, maps it to an
 * UpgradeConfigurationResource and writes that as JSON.
 */
using Autofac;
using Nancy;
using Nancy.Responses;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using CalvaDor.Configuration.UpgradeCheck;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class UpgradeConfigurationGetAction : CustomActionResponder<UpgradeConfigurationGetAction>
    {
        private readonly IUpgradeConfigurationStore upgradeConfigurationStore;

        public UpgradeConfigurationGetAction(IUpgradeConfigurationStore upgradeConfigurationStore)
        {
            this.upgradeConfigurationStore = upgradeConfigurationStore;
        }

        protected override Nancy.Response Execute()
        {
            // This read uses the store's Get overload that takes no transaction, while the update
            // action reads through its injected transaction.
            var upgradeConfiguration = upgradeConfigurationStore.Get();
            var resource = ResourceMapper.ConvertTo<UpgradeConfigurationResource>(upgradeConfiguration);
            return Response.AsOctopusJson(resource);
        }

        /// <summary>
        /// No action-level permission is declared, whereas changing this configuration requires
        /// ConfigureServerNode.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;
    }
}
