/*
 * Updates the server's upgrade configuration from the request body. An empty or invalid body
 * returns 400. Otherwise the stored configuration is loaded through the injected transaction, the
 * resource is mapped onto it and it is saved. The saved entity is then converted back to a
 * resource for the response.
 */
using Autofac;
using Nancy;
using Nancy.Responses;
using Octopus.Core.Model.Upgrades;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using Octopus.CoreUtilities;
using CalvaDor.Configuration.UpgradeCheck;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class UpgradeConfigurationUpdateAction : CustomActionResponder<UpgradeConfigurationUpdateAction>
    {
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IUpgradeConfigurationStore upgradeConfigurationStore;

        public UpgradeConfigurationUpdateAction(IOctopusRelationalTransaction transaction,
            IUpgradeConfigurationStore upgradeConfigurationStore)
        {
            this.transaction = transaction;
            this.upgradeConfigurationStore = upgradeConfigurationStore;
        }

        protected override Nancy.Response Execute()
        {
            // BindAndValidate also fills ModelValidationResult, which is read below, so binding
            // must come first.
            var resource = BindAndValidate<UpgradeConfigurationResource>();

            // A missing body returns before validation is looked at.
            if (resource.None())
                return ErrorResponse.BadRequest("No request body was supplied.");

            if (!ModelValidationResult.IsValid)
                return ErrorResponse.BadRequest(ModelValidationResult);

            // The load, update and response all use the same existing instance, so the returned
            // JSON shows the values after the resource was applied.
            var existing = upgradeConfigurationStore.Get(transaction);
            ResourceMapper.ApplyToExisting(resource.Value, existing);
            upgradeConfigurationStore.Update(transaction, existing);

            return Response.AsOctopusJson(ResourceMapper.ConvertTo<UpgradeConfigurationResource>(existing));
        }

        /// <summary>
        /// Unlike the read action, this change requires ConfigureServerNode.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.ConfigureServerNode;
    }
}
