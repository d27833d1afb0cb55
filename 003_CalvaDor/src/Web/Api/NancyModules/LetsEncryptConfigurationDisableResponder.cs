/*
 * Switches off the Let's Encrypt configuration and returns its saved state. Execute requires an
 * administrator and loads the singleton record through the injected transaction. It sets Enabled
 * to false, updates and commits, then maps the exposed properties to a resource.
 */
using Octopus.Core.Model.LetsEncrypt;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure;
using Nevermore;
using Octopus.Data;

namespace CalvaDor.Web.Api.NancyModules
{
    public class LetsEncryptConfigurationDisableResponder : CustomActionResponder<LetsEncryptConfigurationDisableResponder>
    {
        readonly IRelationalTransaction transaction;
        
        public LetsEncryptConfigurationDisableResponder(IRelationalTransaction transaction)
        {
            this.transaction = transaction;
        }
        
        protected override Nancy.Response Execute()
        {
            // The administrator check comes before the load, so a caller without that role changes
            // nothing.
            OctopusPrincipal.VerifyIsOctopusAdministrator();
            
            var item = transaction.Load<LetsEncryptConfiguration>(LetsEncryptConfiguration.SingletonId);

            item.Enabled = false;

            transaction.Update(item);

            // Commit runs before the response is built, so the returned resource shows the state
            // that was written.
            transaction.Commit();

            return Response.AsOctopusJson(this.ResourceMapper.ConvertTo<LetsEncryptConfigurationResource>(item, ResourceMapperMode.ConvertExposedOnly));
        }
    }
}
