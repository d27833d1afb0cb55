/*
 * Serves the stored Let's Encrypt configuration as read-only JSON to any caller, since no
 * action-level permission is required.
 */
using Nancy;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure;
using Nevermore;
using Octopus.Core.Model.LetsEncrypt;

namespace CalvaDor.Web.Api.Actions
{
    public class LetsEncryptConfigurationGetAction : CustomActionResponder<LetsEncryptConfigurationGetAction>
    {
        readonly IRelationalTransaction transaction;

        protected override Permission ActionLevelPermission => Permission.None;

        public LetsEncryptConfigurationGetAction(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }

        protected override Response Execute()
        {
            // Loads the one configuration row by its fixed singleton id, which is the same id the
            // update action loads and overwrites, so both always refer to one record.
            var model = transaction.Load<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);
            var resource = ResourceMapper.ConvertTo<LetsEncryptConfigurationResource>(model, ResourceMapperMode.ReadOnly);
            return Response.AsOctopusJson(resource);
        }
    }
}
