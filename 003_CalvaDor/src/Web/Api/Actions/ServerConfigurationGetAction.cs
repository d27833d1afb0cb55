/*
 * Read-only endpoint with Public permission that loads the single stored ServerConfiguration
 * document and returns it as a ServerConfigurationResource in JSON.
 */
using Nevermore;
using Octopus.Core.Model.Server;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ServerConfigurationGetAction : CustomActionResponder<ServerConfigurationGetAction>
    {
        static readonly OctopusJsonRegistration<ServerConfigurationResource> resourceResponse = CustomResponder.RegisterReturnedResponse<ServerConfigurationResource>();

        readonly IRelationalTransaction transaction;

        public ServerConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Permission ActionLevelPermission => Permission.Public;
        protected override IResponseProvider ExecuteRegistered()
        {
            // LoadRequired by SingletonId expects the one configuration document to exist. The
            // mapping uses Sharing mode, the same mode the update action uses for its reply.
            var features = transaction.LoadRequired<ServerConfiguration>(ServerConfiguration.SingletonId);
            return resourceResponse.ReturnOctopusJson(this, features.ConvertTo<ServerConfigurationResource>(ResourceMapperMode.Sharing));
        }
    }
}
