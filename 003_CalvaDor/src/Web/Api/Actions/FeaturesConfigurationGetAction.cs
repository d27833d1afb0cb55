/*
 * Reads the singleton features configuration from the current transaction and returns it as a JSON
 * FeaturesConfigurationResource. The response type is registered statically so the framework knows
 * what this action returns.
 */
using Nancy;
using Nevermore;
using Octopus.Core;
using Octopus.Core.Model.Features;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class FeaturesConfigurationGetAction : CustomActionResponder<FeaturesConfigurationGetAction>
    {
        readonly IRelationalTransaction transaction;

        static readonly OctopusJsonRegistration<FeaturesConfigurationResource> resultRegistration =
            RegisterReturnedResponse<FeaturesConfigurationResource>();

        public FeaturesConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        /// <summary>
        /// This read needs no permission, while the matching update requires ConfigureServer.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // LoadRequired is given the fixed singleton ID, so there is only ever one record to
            // fetch.
            var featuresConfiguration = transaction.LoadRequired<FeaturesConfiguration>(FeaturesConfiguration.SingletonId);
            // The value is cast to object so the generic ConvertTo extension maps the model onto
            // its resource type.
            var featuresConfigurationResource = ((object)featuresConfiguration).ConvertTo<FeaturesConfigurationResource>();

            return resultRegistration.ReturnOctopusJson(this, featuresConfigurationResource);
        }
    }
}
